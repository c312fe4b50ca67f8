// The calling app's part, and no more: grade one challenge of a pack against the open model.
// Usage: <challenges folder> <challenge id> <server, e.g. localhost:54321 | stand-in model .json> [.pbip or report folder]
using Jalnonia.Grader;
using Jalnonia.Grader.Stubs;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <challenges folder> <challenge id> <server | model.json> [.pbip or report folder]");
    return 2;
}
var challenges = Challenge.LoadAll(args[0]);
var challenge = challenges.FirstOrDefault(c => c.Id == args[1]);
if (challenge is null)
{
    Console.Error.WriteLine("No challenge " + args[1] + " in " + args[0]);
    return 2;
}

// Beside Desktop on Windows the server is its local engine, which holds one database; here a
// model file stands in for it.
var server = args[2];
IQueryEngine engine = server.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
    ? ModelFileEngine.Load(server)
    : new AdomdEngine(server, AdomdEngine.ListDatabases(server)[0]);
using var connection = engine as IDisposable;

var report = args.Length > 3 ? ReportLocator.FromPath(args[3]) : ReportLocator.FromServer(server);
var result = Grader.Run(challenge, engine, reportDefinition: report);

var attempts = new AttemptStore();
var log = new ActivityLog("example");
attempts.Record(challenge.Id, result.AllPassed);
log.Run(challenge.Id, result);

Console.WriteLine($"{challenge.Title}: {result.Status}");
if (result.Status != RunStatus.Graded) Console.WriteLine(result.Message);
foreach (var t in result.All)
{
    Console.WriteLine($"  {(t.Passed ? "PASS" : "FAIL")} {t.Name}{(t.Error is null ? "" : ": " + t.Error)}");
    foreach (var d in t.Diffs) Console.WriteLine($"       {d.Key}: expected {d.Expected}, got {d.Got}");
    if (t.DiffCount > t.Diffs.Count) Console.WriteLine($"       ... {t.DiffCount} in all");
}
if (result.Status == RunStatus.Graded) Console.WriteLine($"{result.Passed} of {result.Total} passed");

if (attempts.EditorialUnlocked(challenge.Id))
{
    log.Editorial(challenge.Id);
    var e = challenge.Editorial;
    Console.WriteLine($"Editorial\n  Trap: {e.Trap}\n  Fix: {e.Fix}\n  Why: {e.Why}\n  Rule: {e.Rule}");
}
return 0;
