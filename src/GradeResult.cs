namespace Jalnonia.Grader;

public sealed record Diff(string Key, string Expected, string Got);

public sealed record TestOutcome(
    string Id, string Name, string Situation,
    bool Passed, string? Error, List<Diff> Diffs, int DiffCount);

public sealed class GradeResult
{
    public RunStatus Status { get; init; }
    public string Message { get; init; } = "";   // status detail; surfaced for diagnostics

    public List<TestOutcome> Tests { get; } = new();
    public List<TestOutcome> ModelChecks { get; } = new();
    public List<TestOutcome> TableChecks { get; } = new();
    public List<TestOutcome> ReportChecks { get; } = new();

    public IEnumerable<TestOutcome> All => Tests.Concat(ModelChecks).Concat(TableChecks).Concat(ReportChecks);
    public int Passed => All.Count(t => t.Passed);
    /// <summary>
    /// Counts the same four lists that All concatenates, so Passed never exceeds Total.
    /// </summary>
    public int Total => Tests.Count + ModelChecks.Count + TableChecks.Count + ReportChecks.Count;
    /// <summary>
    /// This needs a Graded status. A Graded run with no checks counts as all passed, since 0 equals 0.
    /// </summary>
    public bool AllPassed => Status == RunStatus.Graded && Passed == Total;

    public DateTime? ReportSavedAt { get; init; }
}
