/*
 * Tests the table side of the grader. It covers reference tables built from CSV files in a sources
 * folder beside the challenges, the table comparer that pairs an expected table with a query
 * result by key columns, and the value comparer that applies a numeric tolerance and otherwise
 * compares text. Rows and Result are small helpers: one prints an expected table compactly, the
 * other builds a query result.
 */
namespace Jalnonia.Grader.Tests;

public class TableTests
{
    /// <summary>
    /// Values are joined by commas through Comparer.Show and rows by "; ", so each expected string
    /// reads row by row.
    /// </summary>
    static string Rows(ExpectedTable t) =>
        string.Join("; ", t.Rows.Select(r => string.Join(",", r.Select(Comparer.Show))));

    static QueryResult Result(string[] columns, params object?[][] rows)
    {
        var r = new QueryResult();
        r.Columns.AddRange(columns);
        r.Rows.AddRange(rows);
        return r;
    }

    [Fact]
    public void ReferencesAreBuiltFromTheSourceFilesBesideTheChallenges()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["pack/challenges"]);
        // Each CSV carries an awkward case its reference must handle: CRLF and quoted commas,
        // padded names and a blank line, a day-first date, a title line and a total row, wide
        // inning columns with a short row, monthly files, and a duplicate lookup key.
        dir.Write("pack/sources/Teams.csv", "TeamID,Name\n1,Red Sox\r\n2,\"Cubs, Chicago\"\n");
        dir.Write("pack/sources/Games_by_team_name.csv", "GameID,Date,Season,Team_name\n10,2024-04-01,2024,  Red Sox \n\n11,2024-04-02,2024,\"Cubs, Chicago\"\n");
        dir.Write("pack/sources/Games_text_dates.csv", "GameID,Date,Season,TeamID\n10,13/04/2024,2024,1\n");
        dir.Write("pack/sources/Roster_export.csv", "Team roster 2024\nPlayerID,Name,TeamID,Runs\n7,Ann,1,5\n8,Bo,2,3\nTotal,,,8\n");
        dir.Write("pack/sources/Innings_wide.csv", "GameID,Inning1,Inning2,Inning3\n10,1,0,2\n11,3,\n");
        dir.Write("pack/sources/batting_monthly/Batting_2024-05.csv", "GameID,PlayerID,Runs,Hits\n12,8,0,1\n");
        dir.Write("pack/sources/batting_monthly/Batting_2024-04.csv", "GameID,PlayerID,Runs,Hits\n10,7,2,3\n");
        dir.Write("pack/sources/Players_lookup.csv", "PlayerID,Name\n7,Ann\n7,Annie\n8,Bo\n");

        var files = SourceFiles.Find(dir["pack/challenges"])!;
        Assert.Equal(dir["pack/sources"], files.Root);
        string Build(string name) => Rows(References.Find(name)!(files));

        // Team names map to TeamID after trimming, so "  Red Sox " becomes 1 and the quoted "Cubs,
        // Chicago" becomes 2.
        Assert.Equal("10,2024-04-01,2024,1; 11,2024-04-02,2024,2", Build("games-with-clean-team-ids"));
        // Reference names match regardless of case, and 13/04/2024 is read day first as
        // 2024-04-13.
        Assert.Equal("10,2024-04-13,2024,1", Build("Games-With-Real-Dates"));
        Assert.Equal("7,Ann,1,5; 8,Bo,2,3", Build("roster-without-title-and-total"));
        // Each inning column becomes a row. The short row "11,3," gives only inning 1, since the
        // empty Inning2 and the absent Inning3 yield no rows.
        Assert.Equal("10,1,1; 10,2,0; 10,3,2; 11,1,3", Build("innings-long"));
        // April's row comes first even though May's file was written first.
        Assert.Equal("10,7,2,3; 12,8,0,1", Build("batting-from-monthly-files"));
        // Player 7 has two names in the lookup, and Ann, the first, is the one joined on.
        Assert.Equal("10,7,2,3,Ann; 12,8,0,1,Bo", Build("batting-with-player-names"));
        Assert.Equal(["GameID", "PlayerID", "Runs", "Hits", "Name"], References.Find("batting-with-player-names")!(files).Columns);
        Assert.Null(References.Find("no-such-reference"));
        // The pack folder has no sources folder beside it, so Find gives null.
        Assert.Null(SourceFiles.Find(dir["pack"]));
    }

    [Fact]
    public void TableComparerReportsMissingExtraAndDifferingRows()
    {
        var expected = new ExpectedTable("Team", "Runs", "Hits");
        expected.Rows.AddRange([["A", 1L, 2L], ["B", 2L, 2L], ["C", 3L, 0L]]);

        // Column names match regardless of case, since "team" raises no complaint. A missing
        // expected column is fatal and leaves the total at zero.
        var (_, total, fatal) = TableComparer.Compare(expected, Result(["team", "Hits"], ["A", 2L]), ["Team"], 0);
        Assert.Equal("Your table has no column Runs. Check the column names and types.", fatal);
        Assert.Equal(0, total);

        var got = Result(["Team", "Hits", "Runs"], ["A", 2L, 1.0], ["B", 3L, 5L], ["D", 0L, 4L], ["E", 1L, 1L]);
        // Team pairs the rows, and 1.0 matches 1 even at zero tolerance. The count of 5 is the
        // row-count line plus B, C, D and E, and maxShown 3 keeps only the first three diffs.
        var (diffs, count, none) = TableComparer.Compare(expected, got, ["Team"], 0, maxShown: 3);
        Assert.Null(none);
        Assert.Equal(5, count);
        Assert.Equal([
            new Diff("(row count)", "3", "4"),
            new Diff("B", "Runs 2, Hits 2", "Runs 5, Hits 3"),
            new Diff("C", "a row", "missing"),
        ], diffs);
        Assert.Equal([new Diff("D", "no row", "extra row"), new Diff("E", "no row", "extra row")],
            TableComparer.Compare(expected, got, ["Team"], 0, maxShown: 9).Diffs.Skip(3));
    }

    [Fact]
    public void ComparerMatchesNumbersWithinToleranceAndEverythingElseAsText()
    {
        Assert.True(Comparer.Equal(3, 3.0m, 0));
        // Tolerance is inclusive: 1 and 1.5 differ by exactly 0.5 and match, while 1.75 falls
        // outside it.
        Assert.True(Comparer.Equal(1L, 1.5, 0.5));
        Assert.False(Comparer.Equal(1L, 1.75f, 0.5));
        // Null equals only null; neither zero nor an empty string stands in for it.
        Assert.True(Comparer.Equal(null, null, 0));
        Assert.False(Comparer.Equal(null, 0, 0));
        Assert.False(Comparer.Equal("", null, 0));
        // A number and a string compare as text, so 3 matches "3", but the double 3.0 prints as
        // "3" and fails against "3.0" even with tolerance 1.
        Assert.True(Comparer.Equal(3, "3", 0));
        Assert.False(Comparer.Equal(3.0, "3.0", 1));
        Assert.False(Comparer.Equal("a", "A", 0));
    }

    [Fact]
    public void DiffLabelsFailingRowsByTheirOtherColumns()
    {
        // The got and exp columns hold the values to compare, and the other columns label each
        // failing row, joined by " | ".
        var grouped = Result(["Team", "Season", "got", "exp"],
            ["A", 2024L, 1L, 1.0], ["B", 2024L, 2.5, 3L], ["C", 2023L, null, 1L], ["D", 2023L, "x", "y"]);
        // Three rows fail, since A's 1 and 1.0 match. maxShown 2 keeps B and C, Expected comes
        // from exp, and a null got prints as "(blank)".
        var (shown, failing) = Comparer.Diff(grouped, 0, maxShown: 2);
        Assert.Equal(3, failing);
        Assert.Equal([new Diff("B | 2024", "3", "2.5"), new Diff("C | 2023", "1", "(blank)")], shown);

        // With no label columns, the row is labelled "(grand total)".
        var total = Comparer.Diff(Result(["exp", "got"], [2.0, 1.0]), 0);
        Assert.Equal((1, new Diff("(grand total)", "2", "1")), (total.Failing, total.Shown.Single()));

        // A result without an exp column is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Comparer.Diff(Result(["got", "v"], [1L, 1L]), 0));
    }
}
