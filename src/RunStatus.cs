namespace Jalnonia.Grader;

/// <summary>Why the grader produced no percentage, where it produced none.</summary>
public enum RunStatus
{
    /// <summary>
    /// Graded is the outcome with a percentage; the others give the reason.
    /// </summary>
    Graded,
    NotAKaraniFile,
    WrongStarter,
    MissingMeasure,
    MissingRole,
    NeedsReport,
}
