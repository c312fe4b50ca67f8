using System.Text;

namespace Jalnonia.Grader;

public static class QueryBuilder
{
    // Internal reference measure; defined only inside the query, so nothing is added to the model.
    public const string RefMeasure = "__ref";

    public static string Build(Challenge c, ChallengeTest t, string? inlineMeasureDax = null)
    {
        var sb = new StringBuilder();

        // The reference measure, plus the candidate's DAX inline when grading in place of
        // the installed measure, both defined on the Batting table.
        sb.AppendLine("DEFINE");
        sb.AppendLine($"    MEASURE Batting[{RefMeasure}] = {c.Reference}");
        // The candidate's DAX is defined inline only when both it and a measure name are given.
        // Otherwise the model's installed measure is evaluated.
        if (inlineMeasureDax != null && c.Measure != null)
            sb.AppendLine($"    MEASURE Batting[{c.Measure}] = {inlineMeasureDax}");

        sb.AppendLine("EVALUATE");
        sb.Append("SUMMARIZECOLUMNS(");
        // Group-by columns and filters come before the name/expression pairs.
        foreach (var g in t.GroupBy) sb.Append($" {g},");
        foreach (var f in t.Filters) sb.Append($" {f},");
        // When Got is set, it replaces the default [Measure] expression.
        var got = c.Got ?? $"[{c.Measure}]";
        sb.Append($" \"got\", {got}, \"exp\", [{RefMeasure}] )");

        // The query is ordered only when grouped. Without group-by columns it returns a single
        // row.
        if (t.GroupBy.Count > 0)
        {
            sb.AppendLine();
            sb.Append("ORDER BY " + string.Join(", ", t.GroupBy));
        }

        return sb.ToString();
    }
}
