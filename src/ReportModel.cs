using System.Text.Json.Nodes;

namespace Jalnonia.Grader;

/// <summary>
/// A Power BI report's structure as declared in the PBIR project format.
///
/// A .pbip report is independently-editable JSON - one page.json per page and
/// one visual.json per visual - and that is exactly what these checks are
/// about: the work is HOW the report is built, not what it renders.
/// </summary>
public sealed class ReportModel
{
    /// <summary>When anything under the report folder last changed, so the
    /// checker can ask whether the report has been worked on this sitting.</summary>
    public DateTime SavedAt { get; init; }

    public string Folder { get; init; } = "";
    public List<ReportPage> Pages { get; } = new();

    public static ReportModel Load(string definitionDir)
    {
        var pagesDir = Path.Combine(definitionDir, "pages");
        var index = JsonNode.Parse(File.ReadAllText(Path.Combine(pagesDir, "pages.json")));
        // Only folders listed in pageOrder are loaded, in that order; without pageOrder there are
        // no pages.
        var pageOrder = index?["pageOrder"]?.AsArray().Select(n => n!.GetValue<string>()).ToList() ?? new();

        // SavedAt is the latest local write time of any file below the folder, or the default
        // DateTime when there are none.
        var model = new ReportModel
        {
            Folder = definitionDir,
            SavedAt = Directory.GetFiles(definitionDir, "*", SearchOption.AllDirectories)
                               .Select(File.GetLastWriteTime).DefaultIfEmpty().Max()
        };

        foreach (var name in pageOrder)
        {
            var pageDir = Path.Combine(pagesDir, name);
            var pageJson = JsonNode.Parse(File.ReadAllText(Path.Combine(pageDir, "page.json")))!.AsObject();
            var visuals = new List<ReportVisual>();

            // nested under visualGroup = part of a grouped visual
            var visualsDir = Path.Combine(pageDir, "visuals");
            // The recursive search also finds visuals nested in groups; the ordinal sort keeps
            // their order independent of the file system.
            if (Directory.Exists(visualsDir))
                foreach (var file in Directory.GetFiles(visualsDir, "visual.json", SearchOption.AllDirectories)
                                              .OrderBy(f => f, StringComparer.Ordinal))
                    visuals.Add(ReadVisual(JsonNode.Parse(File.ReadAllText(file))!.AsObject()));

            model.Pages.Add(new ReportPage(name, pageJson["displayName"]?.GetValue<string>() ?? name, visuals, pageJson));
        }
        return model;
    }

    private static ReportVisual ReadVisual(JsonObject v)
    {
        var visual = v["visual"] as JsonObject;
        var fields = new List<string>();
        // Fields come from every well's projections in file order; unrecognised shapes are dropped
        // and duplicates kept.
        if (visual?["query"]?["queryState"] is JsonObject wells)
            foreach (var (well, state) in wells)
                foreach (var p in state?["projections"]?.AsArray() ?? new JsonArray())
                {
                    var f = Field(p?["field"]);
                    if (f != null) fields.Add(f);
                }

        // Without a syncGroup the group is null, yet SyncFilters stays true.
        var sync = visual?["syncGroup"];
        // Type is visualType, else "group" for a group container, else "?".
        return new ReportVisual(
            v["name"]?.GetValue<string>() ?? "",
            visual?["visualType"]?.GetValue<string>()
                ?? (v["visualGroup"] != null ? "group" : "?"),
            fields,
            sync?["groupName"]?.GetValue<string>(),
            sync?["filterChanges"]?.GetValue<bool>() ?? true,  // default when unset
            v["isHidden"]?.GetValue<bool>() ?? false);
    }

    /// <summary>A projected field as "column Table[Column]", "measure Table[Measure]"
    /// or "aggregate Table[Column]".</summary>
    public static string? Field(JsonNode? f)
    {
        // Column, Measure and Aggregation are tried in that order, and an incomplete reference
        // returns null without trying the next. Entity Sales with Property Amount under Column
        // gives "column Sales[Amount]".
        if (f?["Column"] is { } col) return ColRef(col) is { } c ? "column " + c : null;
        if (f?["Measure"] is { } m) return ColRef(m) is { } r ? "measure " + r : null;
        if (f?["Aggregation"]?["Expression"]?["Column"] is { } a) return ColRef(a) is { } ar ? "aggregate " + ar : null;
        return null;
    }

    /// <summary>
    /// Null unless both the entity and the property are present.
    /// </summary>
    internal static string? ColRef(JsonNode? n)
    {
        var table = n?["Expression"]?["SourceRef"]?["Entity"]?.GetValue<string>();
        var prop = n?["Property"]?.GetValue<string>();
        return table == null || prop == null ? null : table + "[" + prop + "]";
    }
}

/// <summary>A visual as read from the report - its type, the fields it uses,
/// and its sync and visibility settings.</summary>
public sealed record ReportVisual(string Name, string Type, List<string> Fields,
                                  string? SyncGroup, bool SyncFilters, bool Hidden)
{
    public string Describe() => Type + " (" + string.Join(", ", Fields) + ")";
}

public sealed record ReportPage(string Name, string DisplayName, List<ReportVisual> Visuals, JsonObject Json);
