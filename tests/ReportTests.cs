/*
 * Builds a small saved report as folders of JSON files in a temp directory, loads it with
 * ReportModel.Load, and runs each report check type against it. Each check is expected to pass on
 * the matching setup and to give a specific error and diff list on a mismatch. One test edits the
 * slicer files to break syncing in three ways. Another checks how ReportLocator finds the
 * definition folder from a .pbip file, the report folder or the definition folder itself.
 */
namespace Jalnonia.Grader.Tests;

public class ReportTests
{
    /// <summary>
    /// This is a field reference in the JSON form the report files store. Kind is Column or
    /// Measure, table goes into the SourceRef entity and property names the field; checks name the
    /// same field as "column Teams[Name]".
    /// </summary>
    static string Field(string kind, string table, string property) =>
        $$"""{ "{{kind}}": { "Expression": { "SourceRef": { "Entity": "{{table}}" } }, "Property": "{{property}}" } }""";

    /// <summary>
    /// Sync is raw JSON text ending in a comma and is spliced in before query, so the empty default
    /// leaves the visual out of any sync group.
    /// </summary>
    static string Visual(string name, string type, string fields, string sync = "") =>
        $$"""{ "name": "{{name}}", "visual": { "visualType": "{{type}}", {{sync}} "query": { "queryState": { "Values": { "projections": [ {{fields}} ] } } } } }""";

    static string Projection(string kind, string table, string property) => $$"""{ "field": {{Field(kind, table, property)}} }""";

    /// <summary>
    /// Both slicers share this one projection so the synced_slicers check sees the same
    /// Games[Season] field on each page.
    /// </summary>
    static readonly string SeasonSlicer = Projection("Column", "Games", "Season");

    /// <summary>Two pages: an overview with a bar chart, a card and a season slicer, and a
    /// drill-through page on the team with its own season slicer.</summary>
    static string WriteReport(TempDir dir)
    {
        // pageOrder sets the page order, so Pages comes back as Overview, then Detail.
        dir.Write("definition/pages/pages.json", """{ "pageOrder": [ "overview", "detail" ] }""");
        // The interaction turns off filtering from bar to card only. The page-level Season filter
        // is what the failing drillthrough check later reports as a page filter on Overview.
        dir.Write("definition/pages/overview/page.json", $$"""
            { "displayName": "Overview",
              "visualInteractions": [ { "source": "bar", "target": "card", "type": "NoFilter" } ],
              "filterConfig": { "filters": [ { "field": {{Field("Column", "Games", "Season")}} } ] } }
            """);
        dir.Write("definition/pages/overview/visuals/bar/visual.json", Visual("bar", "barChart",
            Projection("Column", "Teams", "Name") + ", " + Projection("Measure", "Batting", "Runs")));
        dir.Write("definition/pages/overview/visuals/card/visual.json", Visual("card", "card", Projection("Measure", "Batting", "Total Runs")));
        dir.Write("definition/pages/overview/visuals/slicer/visual.json", Visual("slicer", "slicer", SeasonSlicer,
            """ "syncGroup": { "groupName": "season", "filterChanges": true }, """));
        // The drill-through parameter on Teams[Name] makes Detail the page the drillthrough check
        // looks for.
        dir.Write("definition/pages/detail/page.json", $$"""
            { "displayName": "Detail",
              "pageBinding": { "type": "Drillthrough", "parameters": [ { "fieldExpr": {{Field("Column", "Teams", "Name")}} } ] } }
            """);
        dir.Write("definition/pages/detail/visuals/slicer/visual.json", Visual("slicer2", "slicer", SeasonSlicer,
            """ "syncGroup": { "groupName": "season" }, """));
        return dir["definition"];
    }

    /// <summary>
    /// The argument order is reversed from ReportChecks.Run, which takes the check first.
    /// </summary>
    static TestOutcome Check(ReportModel r, ReportCheck c) => ReportChecks.Run(c, r);

    [Fact]
    public void EachReportCheckTypePassesAndFailsOnASavedReport()
    {
        using var dir = new TempDir();
        var report = ReportModel.Load(WriteReport(dir));
        Assert.Equal(["Overview", "Detail"], report.Pages.Select(p => p.DisplayName));

        // All fields in a visual check must be on one visual of a listed type. With Players[Name]
        // instead, the diff is keyed by page and type and lists the fields the bar chart does
        // have.
        Assert.True(Check(report, new() { Type = "visual", VisualTypes = ["barChart"], Fields = ["column Teams[Name]", "measure Batting[Runs]"] }).Passed);
        var visual = Check(report, new() { Type = "visual", VisualTypes = ["barChart"], Fields = ["column Players[Name]"] });
        Assert.Equal("A visual of this kind is there, but it doesn't use these fields.", visual.Error);
        Assert.Equal(new Diff("Overview: barChart", "column Players[Name]", "column Teams[Name], measure Batting[Runs]"), visual.Diffs.Single());
        Assert.Equal("No visual like this on any page yet. Did you save (Ctrl+S)?",
            Check(report, new() { Type = "visual", VisualTypes = ["pieChart"] }).Error);

        Assert.True(Check(report, new() { Type = "no_visual", Fields = ["column Players[Name]"] }).Passed);
        // A pipe separates alternatives, and a visual fails no_visual if it uses any of them, so
        // both bar and card are listed. Expected names the first alternative even for the bar
        // chart, which matched the second.
        var noVisual = Check(report, new() { Type = "no_visual", Fields = ["measure Batting[Total Runs]|measure Batting[Runs]"] });
        Assert.False(noVisual.Passed);
        Assert.Equal(["Overview: barChart", "Overview: card"], noVisual.Diffs.Select(d => d.Key));
        Assert.Equal("not measure Batting[Total Runs]", noVisual.Diffs[0].Expected);

        Assert.True(Check(report, new() { Type = "synced_slicers", Field = "column Games[Season]" }).Passed);
        // With no slicer on Teams[Name], each page gets a diff whose Got is "none".
        var noSlicer = Check(report, new() { Type = "synced_slicers", Field = "column Teams[Name]" });
        Assert.Equal(["Overview", "Detail"], noSlicer.Diffs.Select(d => d.Key));
        Assert.All(noSlicer.Diffs, d => Assert.Equal("none", d.Got));

        var bar = new VisualSelector { VisualTypes = ["barChart"] };
        var card = new VisualSelector { VisualTypes = ["card"] };
        // NoFilter asks that the source not filter the target. Only bar to card is set, so card to
        // bar reports the Default type, labelled with each visual's fields.
        Assert.True(Check(report, new() { Type = "interaction", Source = bar, Target = card, NoFilter = true }).Passed);
        var filters = Check(report, new() { Type = "interaction", Source = card, Target = bar, NoFilter = true });
        Assert.Equal(new Diff("Overview: card (measure Batting[Total Runs]) -> barChart (column Teams[Name], measure Batting[Runs])",
            "None (no interaction)", "Default"), filters.Diffs.Single());
        var gone = Check(report, new() { Type = "interaction", Source = bar, Target = new() { VisualTypes = ["table"] }, NoFilter = true });
        // The message keeps its doubled spaces exactly as the check builds it for selectors that
        // set only VisualTypes.
        Assert.Equal("Could not find barChart with  and table with  on one page. Were they removed or changed?", gone.Error);

        Assert.True(Check(report, new() { Type = "drillthrough", Field = "column Teams[Name]" }).Passed);
        var drill = Check(report, new() { Type = "drillthrough", Field = "column Games[Season]" });
        Assert.Equal("No page is a drill-through target for column Games[Season].", drill.Error);
        // No page binds Season for drill-through, and the diff names Overview, where Season is
        // only a page filter.
        Assert.Equal(new Diff("Overview", "column Games[Season] in the Drill through well", "page filter"), drill.Diffs.Single());

        // An unknown check type gives an error result, not an exception.
        Assert.Equal("Unknown report check type 'chart'.", Check(report, new() { Type = "chart" }).Error);
    }

    [Fact]
    public void SlicersFailWhenTheirGroupDoesNotSyncFiltersOrTheyAreInTwoGroups()
    {
        using var dir = new TempDir();
        var definition = WriteReport(dir);
        // This sets up three faults on Detail: the season group stops syncing filter changes, an
        // advancedSlicerVisual joins a second group, years, and a fourth slicer has no group at
        // all.
        dir.Write("definition/pages/detail/visuals/slicer/visual.json", Visual("slicer2", "slicer", SeasonSlicer,
            """ "syncGroup": { "groupName": "season", "filterChanges": false }, """));
        dir.Write("definition/pages/detail/visuals/other/visual.json", Visual("slicer3", "advancedSlicerVisual", SeasonSlicer,
            """ "syncGroup": { "groupName": "years" }, """));
        dir.Write("definition/pages/detail/visuals/loose/visual.json", Visual("slicer4", "slicer", SeasonSlicer));

        var result = Check(ReportModel.Load(definition), new() { Type = "synced_slicers", Field = "column Games[Season]" });

        Assert.Equal("The slicers on each page are not all synced together.", result.Error);
        // The diffs come in this order: the unsynced slicer, the group that doesn't sync filter
        // changes, then the list of distinct groups.
        Assert.Equal([
            new Diff("Detail", "slicer in a sync group", "not synced"),
            new Diff("Detail", "sync group syncs selections", "group 'season' doesn't sync filter changes"),
            new Diff("sync groups", "one group", "season, years"),
        ], result.Diffs);
    }

    [Fact]
    public void FromPathFindsTheDefinitionFromAPbipOrEitherFolder()
    {
        using var dir = new TempDir();
        dir.Write("Sales.Report/definition/pages/pages.json", "{}");
        var pbip = dir.Write("Sales.pbip", """{ "artifacts": [ { "dataset": {} }, { "report": { "path": "Sales.Report" } } ] }""");
        var definition = dir["Sales.Report/definition"];

        // The path may be quoted and have trailing space, as when pasted. The pbip's report
        // artifact path, Sales.Report, leads to its definition folder.
        Assert.Equal(definition, ReportLocator.FromPath("\"" + pbip + "\" "));
        Assert.Equal(definition, ReportLocator.FromPath(dir["Sales.Report"]));
        Assert.Equal(definition, ReportLocator.FromPath(definition));
        // A folder without a report, or a pbip with no report artifact, gives null.
        Assert.Null(ReportLocator.FromPath(dir.Root));
        Assert.Null(ReportLocator.FromPath(dir.Write("Other.pbip", """{ "artifacts": [] }""")));
        // A server address rather than a path locates nothing, so all three parts are null.
        Assert.Equal(new ReportLocation(null, null, null), ReportLocator.Locate("localhost:1234"));
    }
}
