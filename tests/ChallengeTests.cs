/*
 * Checks that Challenge.LoadAll reads the .json files of a folder in path order, maps their
 * snake_case keys onto the challenge's properties, and skips other files.
 */
namespace Jalnonia.Grader.Tests;

public class ChallengeTests
{
    [Fact]
    public void LoadAllReadsSnakeCaseFilesInPathOrder()
    {
        using var dir = new TempDir();
        // b.json is written first but loads second, so the order comes from the path and not from
        // when the file was written.
        dir.Write("b.json", """{ "id": "b", "title": "Second" }""");
        dir.Write("a.json", """
            {
              "id": "a", "measure": "Total Runs", "starter": "baseball",
              "model_checks": [ { "id": "m1", "type": "row_exists", "where": { "FromTable": "Batting" } } ],
              "role_reference": { "Teams": "[TeamID] = 1" },
              "tests": [ { "id": "t1", "group_by": [ "Teams[Name]" ], "as_user": "ann@example.com" } ],
              "report_checks": [ { "type": "visual", "visual_types": [ "card" ], "no_filter": true } ],
              "table_checks": [ { "reference": "innings-long", "key": [ "GameID", "Inning" ] } ]
            }
            """);
        // Not a .json file, so it is not loaded.
        dir.Write("notes.txt", "not a challenge");

        var all = Challenge.LoadAll(dir.Root);

        Assert.Equal(["a", "b"], all.Select(c => c.Id));
        var a = all[0];
        // Each challenge's Folder is the folder its file came from.
        Assert.Equal(dir.Root, a.Folder);
        Assert.Equal("Total Runs", a.Measure);
        // The model check names no source, so it falls back to relationships.
        Assert.Equal("relationships", a.ModelChecks[0].Source);
        Assert.Equal("Batting", a.ModelChecks[0].Where["FromTable"]);
        Assert.Equal("[TeamID] = 1", a.RoleReference["Teams"]);
        Assert.Equal("ann@example.com", a.Tests[0].AsUser);
        Assert.Equal(["Teams[Name]"], a.Tests[0].GroupBy);
        Assert.Equal(["card"], a.ReportChecks[0].VisualTypes);
        Assert.True(a.ReportChecks[0].NoFilter);
        Assert.Equal(["GameID", "Inning"], a.TableChecks[0].Key);
        Assert.Equal("Second", all[1].Title);
    }
}
