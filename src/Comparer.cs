/*
 * Grades each row of a query result by comparing its exp value with its got value, using Equal.
 * Diff finds both columns by name, ignoring case, and treats every other column as the row's key.
 * It counts every row that fails but keeps details, rendered through Show, only for the first
 * maxShown failures.
 */
using System.Globalization;

namespace Jalnonia.Grader;

/// <summary>
/// Compares the got and exp columns of a result, row by row.
///
/// Numbers compare within a tolerance; everything else compares as text. Blank equals blank.
/// </summary>
public static class Comparer
{
    public static (List<Diff> Shown, int Failing) Diff(QueryResult r, double tolerance, int maxShown = 5)
    {
        var got = r.Columns.FindIndex(n => n.Equals("got", StringComparison.OrdinalIgnoreCase));
        var exp = r.Columns.FindIndex(n => n.Equals("exp", StringComparison.OrdinalIgnoreCase));
        if (got < 0 || exp < 0)
        {
            throw new InvalidDataException("Result has no got/exp columns.");
        }

        // Every column except got and exp labels the row. With only those two columns the list is
        // empty, so each failure is labelled "(grand total)".
        var key = Enumerable.Range(0, r.Columns.Count)
            .Where(i => i != got && i != exp)
            .ToList();

        var failures = new List<Diff>();
        var n = 0;
        foreach (var row in r.Rows)
        {
            if (Equal(row[exp], row[got], tolerance))
            {
                continue;
            }
            n++;
            // The failing count keeps rising past maxShown: with 8 failing rows and the default 5,
            // five diffs and a count of 8 are returned.
            if (failures.Count < maxShown)
            {
                var label = key.Count == 0
                    ? "(grand total)"
                    : string.Join(" | ", key.Select(i => Show(row[i])));
                failures.Add(new Diff(label, Show(row[exp]), Show(row[got])));
            }
        }
        return (failures, n);
    }

    public static bool IsNumeric(object? v) =>
        v is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    public static bool Equal(object? exp, object? got, double tolerance)
    {
        // Null against a value is unequal, so a blank never passes for zero or for empty text.
        if (exp is null && got is null) return true;
        if (exp is null || got is null) return false;

        // A number against a non-numeric value falls through to text, so int 5 matches the string
        // "5".
        if (IsNumeric(exp) && IsNumeric(got))
        {
            // The tolerance is inclusive: exp 10 and got 10.004 with tolerance 0.01 differ by
            // about 0.004, so they are equal.
            return Math.Abs(Convert.ToDouble(exp, CultureInfo.InvariantCulture)
                          - Convert.ToDouble(got, CultureInfo.InvariantCulture)) <= tolerance;
        }

        // Text, compared ordinally.
        return string.Equals(Convert.ToString(exp, CultureInfo.InvariantCulture),
                             Convert.ToString(got, CultureInfo.InvariantCulture),
                             StringComparison.Ordinal);
    }

    /// <summary>How a value is shown back to the learner. A date shows its time only when it has one.</summary>
    public static string Show(object? v) => v switch
    {
        null => "(blank)",
        double d => d.ToString("0.####", CultureInfo.InvariantCulture),
        decimal m => m.ToString("0.####", CultureInfo.InvariantCulture),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                                  CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };
}
