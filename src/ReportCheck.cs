namespace Jalnonia.Grader;

/// <summary>How a report selector names a visual - what a student would call
/// a table, card, bar chart. Unset parts match everything.</summary>
public sealed class VisualSelector
{
    /// <summary>Any of these types. Empty = any.</summary>
    public List<string> VisualTypes { get; set; } = new();
    /// <summary>All of these fields must be used on the visual.</summary>
    public List<string> Fields { get; set; } = new();
    /// <summary>
    /// Empty types read as "visual", so fields Sales[Amount] with no types give "visual with
    /// Sales[Amount]", and types card and table give "card/table with Sales[Amount]".
    /// </summary>
    public override string ToString() =>
        (VisualTypes.Count > 0 ? string.Join("/", VisualTypes) : "visual")
        + " with " + string.Join(", ", Fields);
}

public sealed class ReportCheck
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Situation { get; set; } = "";
    public List<string> Fields { get; set; } = new();

    public bool NoFilter { get; set; }

    public string Type { get; set; } = "";
    public List<string> VisualTypes { get; set; } = new();

    public string? Field { get; set; }
    public VisualSelector? Source { get; set; }
    public VisualSelector? Target { get; set; }
}
