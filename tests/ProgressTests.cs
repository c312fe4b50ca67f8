/*
 * Checks that attempt counts per challenge are saved to a JSON file and survive a reload, and that
 * they unlock the editorial after three tries or one solve. It also checks that the activity log
 * writes one JSON line per run, hint, editorial view and website visit, skips lines that aren't
 * JSON when read back, and feeds an export together with the attempt store.
 */
using System.Text.Json.Nodes;

namespace Jalnonia.Grader.Tests;

public class ProgressTests
{
    [Fact]
    public void AttemptsUnlockTheEditorialOnTheThirdTryOrWhenSolved()
    {
        using var dir = new TempDir();
        var path = dir["store/attempts.json"];
        var store = new AttemptStore(path);
        store.Record("c1", false);
        store.Record("c1", false);
        Assert.False(store.EditorialUnlocked("c1"));
        store.Record("c1", false);
        Assert.True(store.EditorialUnlocked("c1"));

        // A correct first attempt returns a count of 1 and unlocks the editorial at once. The
        // later failed attempt still raises the count to 2 but doesn't clear Solved, as the reread
        // below expects.
        Assert.Equal(1, store.Record("c2", true).Attempts);
        Assert.True(store.EditorialUnlocked("c2"));
        store.Record("c2", false);

        // A second store on the same path must see the earlier records, so Record has to have
        // saved them. An unknown challenge such as c3 reads as locked.
        var reread = new AttemptStore(path);
        Assert.Equal(3, reread.Get("c1").Attempts);
        Assert.Equal((2, true), (reread.Get("c2").Attempts, reread.Get("c2").Solved));
        Assert.False(reread.EditorialUnlocked("c3"));

        // A corrupt file gives an empty store rather than an exception, so c1 reads back with zero
        // attempts.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(0, new AttemptStore(path).Get("c1").Attempts);
    }

    [Fact]
    public void ActivityLogRecordsEventsAndExportsProgress()
    {
        using var dir = new TempDir();
        var path = dir["log/log.jsonl"];
        var log = new ActivityLog("1.2", path);
        var graded = new GradeResult { Status = RunStatus.Graded };
        graded.Tests.Add(new("t1", "", "", true, null, [], 0));
        graded.ModelChecks.Add(new("m1", "", "", false, "No relationship in the model matches.", [], 0));

        log.Run("c1", graded);
        // This line isn't JSON and sits between two runs; Read must skip it so the five real
        // events keep their order.
        File.AppendAllText(path, "not json\n");
        log.Run("c1", new GradeResult { Status = RunStatus.WrongStarter });
        log.Hint("c1", 2);
        log.Editorial("c1");
        log.Website("c2");

        var events = log.Read();
        Assert.Equal(["run", "run", "hint", "editorial", "website"], events.Select(e => (string)e["event"]!));
        Assert.Equal("1.2", (string)events[0]["version"]!);
        Assert.Equal("Graded", (string)events[0]["status"]!);
        // Passed and total count tests and model checks together, 1 of 2 here, and failing lists
        // only the failing name m1.
        Assert.Equal((1, 2), ((int)events[0]["passed"]!, (int)events[0]["total"]!));
        Assert.Equal(["m1"], events[0]["failing"]!.AsArray().Select(n => (string)n!));
        Assert.Equal("WrongStarter", (string)events[1]["status"]!);
        // A run that never reached grading carries no passed or total fields.
        Assert.Null(events[1]["passed"]);
        Assert.Null(events[1]["total"]);
        Assert.Equal(2, (int)events[2]["level"]!);
        Assert.Equal("c2", (string)events[4]["challenge"]!);

        var attempts = new AttemptStore(dir["attempts.json"]);
        attempts.Record("c1", true);
        var export = JsonNode.Parse(log.Export(attempts, [new Challenge { Id = "c1" }, new Challenge { Id = "c2" }]))!;
        Assert.Equal("jalnonia-results", (string)export["kind"]!);
        // Only challenges with a recorded attempt appear under progress, so c2 is left out even
        // though it is listed and has a website event.
        Assert.Equal(["c1"], export["progress"]!.AsObject().Select(kv => kv.Key));
        Assert.True((bool)export["progress"]!["c1"]!["solved"]!);
        Assert.Equal(5, export["log"]!.AsArray().Count);
    }
}
