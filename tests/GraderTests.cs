/*
 * Runs Grader.Run end to end against model files from Model. Each file holds a _Jalnonia table
 * naming the starter, four Batting rows of two teams, three Innings rows, one measure, a Fans role
 * and one relationship. The tests cover the gates that stop a run, measure tests, model checks,
 * table checks against a pack CSV, report checks on a saved definition folder, and role tests.
 * Each Model call rewrites the same model.json, which Load reads at once, so engines made earlier
 * keep their own data.
 */
using Jalnonia.Grader.Stubs;

namespace Jalnonia.Grader.Tests;

public class GraderTests
{
    /// <summary>A baseball starter: batting rows of two teams, each with its manager.</summary>
    static ModelFileEngine Model(TempDir dir, string starter = """{ "Name": "_Jalnonia", "columns": [ { "Name": "StarterID", "DataType": "String" } ], "rows": [ [ "baseball" ] ] },""",
        string average = "DIVIDE( SUM( Batting[Hits] ), SUM( Batting[AtBats] ) )", string role = "[Team] = \\\"Red Sox\\\"", string innings = "[ 2, 1, 3 ]")
        => ModelFileEngine.Load(dir.Write("model.json", $$"""
            { "tables": [ {{starter}}
                { "Name": "Batting", "columns": [ { "Name": "GameID", "DataType": "Int64" }, { "Name": "Team", "DataType": "String" },
                    { "Name": "Manager", "DataType": "String", "IsHidden": true }, { "Name": "AtBats", "DataType": "Int64" },
                    { "Name": "Hits", "DataType": "Int64" }, { "Name": "Runs", "DataType": "Int64" } ],
                  "rows": [ [ 1, "Red Sox", "ann", 4, 2, 1 ], [ 1, "Cubs", "bo", 3, 1, 0 ], [ 2, "Red Sox", "ann", 5, 1, 2 ], [ 2, "Cubs", "bo", 2, 0, 3 ] ] },
                { "Name": "Innings", "columns": [ { "Name": "GameID", "DataType": "Int64" }, { "Name": "Inning", "DataType": "Int64" }, { "Name": "Runs", "DataType": "Int64" } ],
                  "rows": [ [ 1, 1, 0 ], [ 1, 2, 2 ], {{innings}} ] } ],
              "measures": [ { "Table": "Batting", "Name": "Batting Average", "Expression": "{{average}}" } ],
              "roles": [ { "Name": "Fans", "filters": { "Batting": "{{role}}" } } ],
              "relationships": [ { "FromTable": "Batting", "FromColumn": "GameID", "ToTable": "Games", "ToColumn": "GameID", "CrossFilteringBehavior": "BothDirections" } ] }
            """));

    /// <summary>
    /// Grades against the reference average with a tolerance of 0.0001, running only the tests
    /// passed in.
    /// </summary>
    static Challenge Average(params ChallengeTest[] tests) => new()
    {
        Title = "Batting average", Starter = "baseball", Measure = "Batting Average", Tolerance = 0.0001,
        Reference = "DIVIDE( SUM( Batting[Hits] ), SUM( Batting[AtBats] ) )", Tests = [.. tests],
    };

    /// <summary>
    /// Groups by team, giving one row each for Cubs and Red Sox; Total has no grouping and gives
    /// the single grand-total row.
    /// </summary>
    static readonly ChallengeTest ByTeam = new() { Id = "by-team", GroupBy = ["Batting[Team]"] };
    static readonly ChallengeTest Total = new() { Id = "total" };

    [Fact]
    public void EachGateStopsTheRunWithItsOwnStatus()
    {
        using var dir = new TempDir();
        var engine = Model(dir);

        // An empty starter leaves the model without a _Jalnonia table, and the run ends with
        // NotAKaraniFile.
        Assert.Equal(RunStatus.NotAKaraniFile, Grader.Run(Average(), Model(dir, starter: "")).Status);
        var wrong = Grader.Run(Average(), Model(dir, starter: """{ "Name": "_Jalnonia", "columns": [ { "Name": "StarterID", "DataType": "String" } ], "rows": [ [ "hockey" ] ] },"""));
        Assert.Equal((RunStatus.WrongStarter, "\"Batting average\" needs the baseball starter, but this file is hockey."), (wrong.Status, wrong.Message));
        // The model's only measure is Batting Average, and its only role is Fans, so both names
        // here are missing.
        Assert.Equal(RunStatus.MissingMeasure, Grader.Run(new() { Starter = "baseball", Measure = "batting avg" }, engine).Status);
        Assert.Equal(RunStatus.MissingRole, Grader.Run(new() { Starter = "baseball", Role = "Managers" }, engine).Status);

        // BASEBALL in capitals still passes the starter gate. The run reaches the report gate,
        // where report checks with no definition folder stop it with NeedsReport.
        var checksReport = new Challenge { Starter = "BASEBALL", ReportChecks = [new() { Type = "visual" }] };
        Assert.Equal(RunStatus.NeedsReport, Grader.Run(checksReport, engine).Status);
        // The temporary folder holds only model.json, so reading it as a report fails. The run
        // still stops with NeedsReport, with the read error in its message, and does not count as
        // passed.
        var unreadable = Grader.Run(checksReport, engine, reportDefinition: dir.Root);
        Assert.Equal(RunStatus.NeedsReport, unreadable.Status);
        Assert.StartsWith("Could not read the saved report in " + dir.Root + ": ", unreadable.Message);
        Assert.False(unreadable.AllPassed);
    }

    [Fact]
    public void MeasureTestsCompareTheMeasureWithTheReferenceByGroup()
    {
        using var dir = new TempDir();
        // Both tests pass: the Red Sox have 3 hits in 9 at bats (0.3333), the Cubs 1 in 5 (0.2),
        // and the total is 4 in 14 (0.2857).
        var passing = Grader.Run(Average(ByTeam, Total), Model(dir));
        Assert.True(passing.AllPassed);
        Assert.Equal(2, passing.Total);

        var filtered = new ChallengeTest { Id = "cubs", Filters = ["FILTER( ALL( Batting[Team] ), Batting[Team] = \"Cubs\" )"] };
        // COUNTROWS counts two rows per team and four in all, giving 1.5, 0.5 and 1. The Cubs
        // filter test expects 0.2 and gets 0.5.
        var wrong = Grader.Run(Average(ByTeam, Total, filtered), Model(dir, average: "DIVIDE( SUM( Batting[Hits] ), COUNTROWS( Batting ) )"));
        Assert.Equal(RunStatus.Graded, wrong.Status);
        Assert.Equal([new Diff("Cubs", "0.2", "0.5"), new Diff("Red Sox", "0.3333", "1.5")], wrong.Tests[0].Diffs);
        Assert.Equal([new Diff("(grand total)", "0.2857", "1")], wrong.Tests[1].Diffs);
        Assert.Equal([new Diff("(grand total)", "0.2", "0.5")], wrong.Tests[2].Diffs);

        var inline = Average(ByTeam);
        inline.Measure = "Runs per Hit";
        inline.Reference = "DIVIDE( SUM( Batting[Runs] ), SUM( Batting[Hits] ) )";
        // The third argument gives the measure as an expression instead of a model measure. Runs /
        // Hits is 3 / 3 = 1 for the Red Sox and 3 / 1 = 3 for the Cubs, matching DIVIDE since no
        // team has zero hits.
        Assert.True(Grader.Run(inline, Model(dir), "SUM( Batting[Runs] ) / SUM( Batting[Hits] )").AllPassed);
        // Without that argument, Runs per Hit is looked up in the model, which has no such
        // measure.
        Assert.Equal(RunStatus.MissingMeasure, Grader.Run(inline, Model(dir)).Status);
    }

    [Fact]
    public void ModelChecksFindRowsInRelationshipsColumnsAndTables()
    {
        using var dir = new TempDir();
        ModelCheck Check(string id, string type, string source, Dictionary<string, string> where, Dictionary<string, string> match) =>
            new() { Id = id, Type = type, Source = source, Where = where, Match = match };
        var c = new Challenge
        {
            Starter = "baseball",
            ModelChecks =
            [
                Check("single", "row_exists", "", new() { ["FromTable"] = "Batting" }, new() { ["CrossFilteringBehavior"] = "OneDirection|Single" }),
                Check("visible", "all_rows", "columns", new() { ["Table"] = "batting" }, new() { ["IsHidden"] = "False" }),
                Check("hidden-starter", "row_exists", "Tables", new(), new() { ["Name"] = "Batting", ["DataCategory"] = "Regular" }),
                Check("none", "all_rows", "columns", new() { ["Table"] = "Games" }, new()),
                Check("views", "row_exists", "views", new(), new()),
                Check("some", "some_rows", "tables", new(), new()),
            ],
        };

        var checks = Grader.Run(c, Model(dir)).ModelChecks;

        // Only hidden-starter passes. The Batting relationship is BothDirections, Manager is a
        // hidden Batting column, Games has no columns, and the last two checks use an unknown
        // source and an unknown type.
        Assert.Equal([false, false, true, false, false, false], checks.Select(m => m.Passed));
        Assert.Equal("No relationship in the model matches.", checks[0].Error);
        Assert.Equal(new Diff("Batting[GameID] () -> Games[GameID] (), BothDirections", "CrossFilteringBehavior=OneDirection|Single",
            "CrossFilteringBehavior=BothDirections"), checks[0].Diffs.Single());
        // The failing all_rows check gives no error, only the hidden column as its diff; its
        // lowercase batting still matched the Batting columns.
        Assert.Equal((null, 1), (checks[1].Error, checks[1].DiffCount));
        Assert.Equal(new Diff("Batting[Manager]", "IsHidden=False", "IsHidden=True"), checks[1].Diffs.Single());
        Assert.Equal("No column in the model to check.", checks[3].Error);
        Assert.Equal("Unknown model check source 'views'.", checks[4].Error);
        Assert.Equal("Unknown model check type 'some_rows'.", checks[5].Error);
    }

    [Fact]
    public void TableChecksCompareTheLearnersTableWithTheReference()
    {
        using var dir = new TempDir();
        // The CSV sits in a sources folder beside the challenges folder. Game 2's line has only an
        // Inning1 value, so that game has no second inning.
        dir.Write("pack/sources/Innings_wide.csv", "GameID,Inning1,Inning2\n1,0,2\n2,3\n");
        TableCheck Check(string reference) => new()
        {
            Id = reference, Reference = reference, Key = ["GameID", "Inning"],
            Query = "EVALUATE SELECTCOLUMNS( Innings, \"Runs\", Innings[Runs], \"GameID\", Innings[GameID], \"Inning\", Innings[Inning] )",
        };
        var c = new Challenge { Starter = "baseball", Folder = dir["pack/challenges"], TableChecks = [Check("innings-long"), Check("innings-wide")] };

        var passing = Grader.Run(c, Model(dir)).TableChecks;
        // innings-long matches the model's three Innings rows: game 1 has innings 1 and 2 with 0
        // and 2 runs, and game 2 has inning 1 with 3.
        Assert.True(passing[0].Passed);
        Assert.Equal("Grader problem: no reference 'innings-wide'. Please report it.", passing[1].Error);

        // Changing game 2, inning 1 to 4 runs gives one diff, keyed GameID | Inning, expecting 3
        // and getting 4.
        var changed = Grader.Run(c, Model(dir, innings: "[ 2, 1, 4 ]")).TableChecks[0];
        Assert.Equal((false, 1), (changed.Passed, changed.DiffCount));
        Assert.Equal(new Diff("2 | 1", "Runs 3", "Runs 4"), changed.Diffs.Single());

        // No sources folder sits beside the new challenges folder, so no reference can be read.
        c.Folder = dir["elsewhere/challenges"];
        Assert.Equal("Grader problem: the source files folder is missing. Reinstall Jalnonia.", Grader.Run(c, Model(dir)).TableChecks[0].Error);
    }

    [Fact]
    public void ReportChecksRunOnTheSavedReport()
    {
        using var dir = new TempDir();
        // A minimal saved definition: page p, listed in pages.json, holds one card visual whose
        // only field is the Batting Average measure of Batting.
        dir.Write("definition/pages/pages.json", """{ "pageOrder": [ "p" ] }""");
        dir.Write("definition/pages/p/page.json", "{}");
        dir.Write("definition/pages/p/visuals/v/visual.json", """
            { "name": "v", "visual": { "visualType": "card", "query": { "queryState": { "Values": { "projections": [
              { "field": { "Measure": { "Expression": { "SourceRef": { "Entity": "Batting" } }, "Property": "Batting Average" } } } ] } } } } }
            """);
        var c = new Challenge
        {
            Starter = "baseball",
            ReportChecks = [new() { Type = "visual", VisualTypes = ["card"], Fields = ["measure Batting[Batting Average]"] }, new() { Type = "no_visual", Fields = ["measure Batting[Batting Average]"] }],
        };

        var result = Grader.Run(c, Model(dir), reportDefinition: dir["definition"]);

        // The card passes the visual check, and the same field makes no_visual fail.
        Assert.Equal([true, false], result.ReportChecks.Select(r => r.Passed));
        // visual.json is written last, and ReportSavedAt equals its write time.
        Assert.Equal(File.GetLastWriteTime(dir["definition/pages/p/visuals/v/visual.json"]), result.ReportSavedAt);
    }

    [Fact]
    public void RoleTestsCatchARoleThatLeaksRows()
    {
        using var dir = new TempDir();
        // The role name fans still finds the model's Fans role; each test sums runs through the
        // role and through the reference filter.
        Challenge Role(string reference) => new()
        {
            Starter = "baseball", Role = "fans", Got = "SUM( Batting[Runs] )", RoleReference = new() { ["Batting"] = reference },
            Tests = [ByTeam, new() { Id = "ann", AsUser = "ann" }],
        };
        var team = Role("[Team] = \"Red Sox\"");

        Assert.True(Grader.Run(team, Model(dir)).AllPassed);
        // Role text is escaped here for the JSON it is spliced into. Not Yankees keeps every row:
        // the Cubs expect blank but get 0 + 3 = 3, and ann expects the Red Sox's 1 + 2 = 3 but
        // gets all 6 runs.
        var leaks = Grader.Run(team, Model(dir, role: "[Team] <> \\\"Yankees\\\"")).Tests;
        Assert.Equal([new Diff("Cubs", "(blank)", "3")], leaks[0].Diffs);
        Assert.Equal([new Diff("(grand total)", "3", "6")], leaks[1].Diffs);

        var manager = Role("[Manager] = USERNAME()");
        // Drops the by-team test, leaving only ann's.
        manager.Tests.RemoveAt(0);
        // As ann, the Manager filter keeps her two Red Sox rows, 1 + 2 = 3 runs, in both the model
        // and the reference.
        Assert.True(Grader.Run(manager, Model(dir, role: "[Manager] = USERNAME()")).AllPassed);
        // The added Cubs condition lets bo's rows through too, so ann sees all 6 runs.
        var leaking = Grader.Run(manager, Model(dir, role: "[Manager] = USERNAME() || [Team] = \\\"Cubs\\\"")).Tests.Single();
        Assert.Equal([new Diff("(grand total)", "3", "6")], leaking.Diffs);
    }
}
