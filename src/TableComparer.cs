using System.Globalization;

namespace Jalnonia.Grader;

/// <summary>Diff your model's actual result table against the expected one.</summary>
public static class TableComparer
{
    /// <param name="key">Columns that identify a row (e.g. Category, or Year+Category).
    /// Rows are matched by these, then the remaining columns compared.</param>
    /// <param name="tolerance">Absolute numeric tolerance for doubles.</param>
    public static (List<Diff> Diffs, int Total, string? Fatal) Compare(
        ExpectedTable exp, QueryResult got, List<string> key, double tolerance, int maxShown = 5)
    {
        // Every expected column must exist by name in yours.
        var missingCols = exp.Columns.Where(c => Idx(got.Columns, c) < 0).ToList();
        // A fatal result has no diffs and a total of zero, so callers check the message first.
        if (missingCols.Count > 0)
            return ([], 0, "Your table has no column " + string.Join(", ", missingCols)
                         + ". Check the column names and types.");

        var keyExp = key.Select(k => Idx(exp.Columns, k)).ToList();
        var keyGot = key.Select(k => Idx(got.Columns, k)).ToList();  // -1 if not in yours

        // group by key, preserving duplicates
        var expByKey = exp.Rows.GroupBy(r => Key(r, keyExp)).ToDictionary(g => g.Key, g => g.ToList());
        // Key text joins the shown key values with " | ", so values shown as 2024 and Bikes key as
        // "2024 | Bikes".
        var gotByKey = got.Rows.GroupBy(r => Key(r, keyGot)).ToDictionary(g => g.Key, g => g.ToList());

        var diffs = new List<Diff>();

        // The row-count line is in addition to the per-key lines, so one absent row gives two
        // diffs.
        if (exp.Rows.Count != got.Rows.Count)
            diffs.Add(new Diff("(row count)", exp.Rows.Count.ToString(CultureInfo.InvariantCulture),
                               got.Rows.Count.ToString(CultureInfo.InvariantCulture)));

        foreach (var (k, erows) in expByKey)
        {
            if (!gotByKey.TryGetValue(k, out var grows))
            {
                diffs.Add(new Diff(k, "a row", "missing"));
                continue;
            }
            if (grows.Count != erows.Count)
                diffs.Add(new Diff(k, $"{erows.Count} row(s)", $"{grows.Count} rows"));

            // With duplicate keys only the first row on each side is compared; the count line
            // above covers the rest.
            var e = erows[0];
            // Compare the non-key columns; all that differ go on one line.
            var bad = exp.Columns
                .Where((c, i) => !key.Contains(c, StringComparer.OrdinalIgnoreCase)
                         && !Comparer.Equal(e[i], grows[0][Idx(got.Columns, c)], tolerance))
                .ToList();

            if (bad.Count > 0)
                diffs.Add(new Diff(k,
                    string.Join(", ", bad.Select(c => c + " " + Comparer.Show(e[Idx(exp.Columns, c)]))),
                    string.Join(", ", bad.Select(c => c + " " + Comparer.Show(grows[0][Idx(got.Columns, c)])))));
        }

        foreach (var k in gotByKey.Keys.Where(k => !expByKey.ContainsKey(k)))
            diffs.Add(new Diff(k, "no row", "extra row"));

        // Total is counted before the cut: twelve diffs with maxShown 5 return five lines and a
        // total of 12.
        return (diffs.Take(maxShown).ToList(), diffs.Count, null);
    }

    /// <summary>
    /// Case-insensitive match; the first matching column wins, and -1 means none.
    /// </summary>
    internal static int Idx(List<string> cols, string name) =>
        cols.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));

    internal static string Key(object[] row, List<int> ix) =>
        string.Join(" | ", ix.Select(i => Comparer.Show(row[i])));
}
