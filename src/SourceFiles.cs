using System.Globalization;
using System.Text;

namespace Jalnonia.Grader;

/// <summary>The expected result of a challenge, held the way a result is: the same columns and rows.</summary>
public sealed class ExpectedTable
{
    public List<string> Columns { get; } = new();
    public List<object[]> Rows { get; } = new();
    public ExpectedTable(params string[] columns) => Columns.AddRange(columns);
}

/// <summary>
/// The challenge's source files, on disk beside the challenges folder, as the reference's single
/// source of truth. Not the learner's copies: those are meant to be edited, moved and re-saved,
/// while the reference is recomputed from the content.
/// </summary>
public sealed class SourceFiles
{
    public string Root { get; }
    public SourceFiles(string root) => Root = root;

    /// <summary>
    /// A null folder gives null. The candidates sit one level up, and the first existing one wins.
    /// GetDirectoryName returns null for a root path, and the folder itself is then used.
    /// </summary>
    public static SourceFiles? Find(string? challengesDir)
    {
        if (challengesDir is null)
        {
            return null;
        }
        // The source files sit one level above the challenges folder, apart from anything
        // written under it.
        var grader = Path.GetDirectoryName(challengesDir) ?? challengesDir;
        foreach (var candidate in new[]
        {
            Path.Combine(grader, "sources"),          // new layout
            Path.Combine(grader, "data", "raw"),      // development: still found where it was
        })
        {
            if (Directory.Exists(candidate))
            {
                return new SourceFiles(candidate);
            }
        }
        return null;
    }

    public string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>
    /// Reads a CSV with quote-aware parsing, because plain Split(',') is not: a quoted title cell
    /// can carry commas of its own, and naive splitting would count them as extra columns.
    /// Empty lines are skipped.
    /// </summary>
    public List<string[]> ReadCsv(string relative, int skipLines = 0)
    {
        // Normalising CRLF keeps a trailing \r out of the last cell. skipLines counts raw lines,
        // blank ones included, because blanks are dropped afterwards.
        var lines = File.ReadAllText(PathOf(relative), Encoding.UTF8).Replace("\r\n", "\n").Split('\n');
        return lines.Skip(skipLines).Where(l => l.Length > 0).Select(SplitCsvLine).ToList();
    }

    /// <summary>
    /// Inside quotes a doubled quote is a literal quote, so "a ""b"", c" becomes: a "b", c. Quotes
    /// cannot span lines, since lines are split first.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') { quoted = false; }
                else { cell.Append(c); }
            }
            else if (c == '"')
            {
                // Once a quote is open, every comma up to the closing quote is literal.
                quoted = true;
            }
            else if (c == ',')
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else { cell.Append(c); }
        }
        // The last cell is added after the loop, so "1,2," gives three cells, the last one empty.
        cells.Add(cell.ToString());
        return cells.ToArray();
    }
}

/// <summary>
/// Every challenge's reference table, computed from the source files rather than typed in.
/// </summary>
public static class References
{
    /// <summary>
    /// The reference builders by name; a table check names the one its view must match.
    /// </summary>
    private static readonly Dictionary<string, Func<SourceFiles, ExpectedTable>> Registry = new(StringComparer.OrdinalIgnoreCase)
    {
        { "batting-from-monthly-files", BattingFromMonthlyFiles },
        { "games-with-clean-team-ids", GamesWithCleanTeamIds },
        { "games-with-real-dates", GamesWithRealDates },
        { "roster-without-title-and-total", RosterWithoutTitleAndTotal },
        { "innings-long", InningsLong },
        { "batting-with-player-names", BattingWithPlayerNames },
    };

    /// <summary>
    /// Lookup is case-insensitive; an unknown name gives null.
    /// </summary>
    public static Func<SourceFiles, ExpectedTable>? Find(string name) =>
        Registry.GetValueOrDefault(name);

    /// <summary>
    /// Registering an existing name replaces its builder.
    /// </summary>
    public static void Register(string name, Func<SourceFiles, ExpectedTable> build) =>
        Registry[name] = build;

    /// <summary>
    /// Non-integer text, blank included, throws; RunTableCheck reports that as a grader problem.
    /// </summary>
    private static long Int(string s) => long.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Games with the team name replaced by the team's ID.
    /// </summary>
    private static ExpectedTable GamesWithCleanTeamIds(SourceFiles s)
    {
        // Maps team name (column 1) to ID (column 0), case-insensitively. A repeated name throws,
        // and so does a game naming an unlisted team.
        var ids = s.ReadCsv("Teams.csv").Skip(1).ToDictionary(r => r[1], r => Int(r[0]), StringComparer.OrdinalIgnoreCase);
        var table = new ExpectedTable("GameID", "Date", "Season", "TeamID");
        foreach (var r in s.ReadCsv("Games_by_team_name.csv").Skip(1))
        {
            // Team_name comes in with padding around it.
            table.Rows.Add(new object[] { Int(r[0]), Date(r[1], "yyyy-MM-dd"), Int(r[2]), ids[r[3].Trim()] });
        }
        return table;
    }

    /// <summary>
    /// Games with their text dates (day/month/year) read as dates.
    /// </summary>
    private static ExpectedTable GamesWithRealDates(SourceFiles s)
    {
        var table = new ExpectedTable("GameID", "Date", "Season", "TeamID");
        foreach (var r in s.ReadCsv("Games_text_dates.csv").Skip(1))
        {
            // Day before month, parsed exactly; any other shape throws.
            table.Rows.Add(new object[] { Int(r[0]), Date(r[1], "dd/MM/yyyy"), Int(r[2]), Int(r[3]) });
        }
        return table;
    }

    /// <summary>
    /// The roster with the title and the total row gone.
    /// </summary>
    private static ExpectedTable RosterWithoutTitleAndTotal(SourceFiles s)
    {
        var table = new ExpectedTable("PlayerID", "Name", "TeamID", "Runs");
        // The header line's position is read, not assumed.
        var raw = s.ReadCsv("Roster_export.csv");
        // Without a header line, headerAt is -1 and reading starts at the first line. The
        // numeric-ID filter still drops the title and a total row whose first cell is "Total".
        var headerAt = raw.FindIndex(r => r[0] == "PlayerID");
        foreach (var r in raw.Skip(headerAt + 1).Where(r => long.TryParse(r[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
        {
            table.Rows.Add(new object[] { Int(r[0]), r[1], Int(r[2]), Int(r[3]) });
        }
        return table;
    }

    /// <summary>
    /// Innings_wide unpivoted, one row per game and inning: the empty cells of the shorter
    /// games never become rows.
    /// </summary>
    private static ExpectedTable InningsLong(SourceFiles s)
    {
        var table = new ExpectedTable("GameID", "Inning", "Runs");
        var lines = s.ReadCsv("Innings_wide.csv");
        var header = lines[0];
        foreach (var line in lines.Skip(1))
        {
            // Columns come from the header. A short row or an empty cell gives no row, and
            // "Inning7" gives inning 7.
            for (int col = 1; col < header.Length; col++)
            {
                if (col < line.Length && line[col] != "")
                {
                    // The inning number is read off the end of the column name.
                    table.Rows.Add(new object[] { Int(line[0]), Int(header[col].Replace("Inning", "")), Int(line[col]) });
                }
            }
        }
        return table;
    }

    /// <summary>Records from the monthly files, in filename order.</summary>
    private static ExpectedTable BattingFromMonthlyFiles(SourceFiles s)
    {
        var table = new ExpectedTable("GameID", "PlayerID", "Runs", "Hits");
        // The zero-padded year-month names sort ordinally into calendar order, whatever order the
        // file system returns them in. GetRelativePath is used because ReadCsv takes a path under
        // Root.
        foreach (var f in Directory.GetFiles(s.PathOf("batting_monthly"), "Batting_????-??.csv").OrderBy(f => f, StringComparer.Ordinal))
        {
            foreach (var r in s.ReadCsv(Path.GetRelativePath(s.Root, f)).Skip(1))
            {
                table.Rows.Add(new object[] { Int(r[0]), Int(r[1]), Int(r[2]), Int(r[3]) });
            }
        }
        return table;
    }

    /// <summary>
    /// Batting with each player's name attached from the lookup; the first name listed for an ID wins.
    /// </summary>
    private static ExpectedTable BattingWithPlayerNames(SourceFiles s)
    {
        var lookup = new Dictionary<long, string>();
        foreach (var r in s.ReadCsv("Players_lookup.csv").Skip(1))
        {
            // TryAdd keeps the first name for a repeated ID.
            lookup.TryAdd(Int(r[0]), r[1]);
        }
        var table = new ExpectedTable("GameID", "PlayerID", "Runs", "Hits", "Name");
        foreach (var r in BattingFromMonthlyFiles(s).Rows)
        {
            // The cast holds because BattingFromMonthlyFiles stores IDs as long. A PlayerID
            // missing from the lookup throws.
            table.Rows.Add(new object[] { r[0], r[1], r[2], r[3], lookup[(long)r[1]] });
        }
        return table;
    }

    /// <summary>Parses a date in the given format, independent of culture.</summary>
    private static DateTime Date(string s, string format) =>
        DateTime.ParseExact(s, format, CultureInfo.InvariantCulture);
}
