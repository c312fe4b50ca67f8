/*
 * Grades one report-design check against a parsed report model by switching on the check's type
 * string to one of five rules: visual presence, field absence, synced slicers, an interaction
 * between two visuals, or a drill-through page. Visual types and fields are matched
 * case-insensitively against '|'-separated alternatives, so a check can accept several spellings.
 * Each rule returns a TestOutcome carrying pass or fail, a message only on failure, and Diffs
 * pairing what was expected with what was found.
 */
using System.Text.Json.Nodes;

namespace Jalnonia.Grader;

/// The report-design checks — run against the open Power BI report, because a model
/// can be perfect while the report doesn't show it.
public static class ReportChecks
{
    /// <summary>
    /// Only `wanted` is split into alternatives, and both sides are trimmed, so Is("Slicer ",
    /// "slicer|advancedSlicerVisual") is true.
    /// </summary>
    static bool Is(string actual, string wanted) =>
        wanted.Split('|').Any(w => string.Equals(actual.Trim(), w.Trim(), StringComparison.OrdinalIgnoreCase));

    static bool Has(ReportVisual v, string wanted) => v.Fields.Any(f => Is(f, wanted));

    /// <summary>
    /// An empty type list accepts any visual type, and an empty field list passes trivially because
    /// All on an empty list is true.
    /// </summary>
    static bool Matches(ReportVisual v, List<string> types, List<string> fields) =>
        (types.Count == 0 || types.Any(t => Is(v.Type, t))) && fields.All(f => Has(v, f));

    /// <summary>
    /// Messages show only the first alternative: "A|B" becomes "A".
    /// </summary>
    static string Plain(string f) => f.Split('|')[0];

    public static TestOutcome Run(ReportCheck c, ReportModel r)
    {
        // On success the error is dropped, the diffs are emptied and the count is 0; on failure
        // the count is the number of diffs, or 0 when none were given.
        TestOutcome Outcome(bool ok, string? error = null, List<Diff>? diffs = null) =>
            new(c.Id, c.Name, c.Situation, ok, ok ? null : error, ok ? new() : diffs ?? new(), ok ? 0 : diffs?.Count ?? 0);

        // Each visual keeps its page so that failure messages can name where it sits.
        var all = r.Pages.SelectMany(p => p.Visuals.Select(v => (P: p, V: v))).ToList();

        switch (c.Type)
        {
            // A visual of this kind, using these fields, somewhere in the report.
            case "visual":
                if (all.Any(x => Matches(x.V, c.VisualTypes, c.Fields))) return Outcome(true);
                // To explain a failure, up to five visuals of the right type are listed with the
                // fields they actually use; an empty list selects the "no visual" message.
                var found = all.Where(x => c.VisualTypes.Count == 0 || c.VisualTypes.Any(t => Is(x.V.Type, t)))
                               .Select(x => new Diff($"{x.P.DisplayName}: {x.V.Type}",
                                                     string.Join(", ", c.Fields.Select(Plain)),
                                                     string.Join(", ", x.V.Fields)))
                               .Take(5).ToList();
                return Outcome(false,
                    found.Count == 0 ? "No visual like this on any page yet. Did you save (Ctrl+S)?"
                                     : "A visual of this kind is there, but it doesn't use these fields.",
                    found);

            // The opposite: the field must be *gone*.
            case "no_visual":
                // Any visual using any one of the listed fields fails the check, so a report with
                // no such visuals passes.
                var offending = all.Where(x => c.Fields.Any(f => Has(x.V, f)))
                    .Select(x => new Diff($"{x.P.DisplayName}: {x.V.Type}",
                        "not " + string.Join(", ", c.Fields.Select(Plain)),
                        string.Join(", ", x.V.Fields))).Take(5).ToList();
                return Outcome(offending.Count == 0, "A visual uses a field it shouldn't.", offending);

            // Every page has a slicer on the field, each in a sync group that syncs filters,
            // and all of them in the same group.
            case "synced_slicers":
                var problems = new List<Diff>();
                // Only sync groups that also sync filters are collected, case-insensitively, so
                // "G" and "g" count as one group.
                var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in r.Pages)
                {
                    var slicers = p.Visuals.Where(v => Is(v.Type, "slicer|advancedSlicerVisual") && Has(v, c.Field)).ToList();
                    // Every page needs a matching slicer, including pages unrelated to the field.
                    if (slicers.Count == 0) problems.Add(new(p.DisplayName, $"a slicer on {Plain(c.Field)}", "none"));
                    foreach (var s in slicers)
                    {
                        if (s.SyncGroup is null) problems.Add(new(p.DisplayName, "slicer in a sync group", "not synced"));
                        else if (!s.SyncFilters) problems.Add(new(p.DisplayName, "sync group syncs selections",
                            $"group '{s.SyncGroup}' doesn't sync filter changes"));
                        else groups.Add(s.SyncGroup);
                    }
                }
                // More than one distinct group means the slicers are split, and all of the group
                // names are reported.
                if (groups.Count > 1) problems.Add(new("sync groups", "one group", string.Join(", ", groups)));
                return Outcome(problems.Count == 0, "The slicers on each page are not all synced together.", problems);

            // visualInteractions[source → target].type = NoFilter.
            case "interaction":
                foreach (var p in r.Pages)
                {
                    // Only the first visual matching each role is used; pages lacking either
                    // visual are skipped.
                    var src = p.Visuals.FirstOrDefault(v => Matches(v, c.Source.VisualTypes, c.Source.Fields));
                    var tgt = p.Visuals.FirstOrDefault(v => Matches(v, c.Target.VisualTypes, c.Target.Fields));
                    if (src is null || tgt is null) continue;
                    var interaction = p.Json["visualInteractions"]?.AsArray()
                        .FirstOrDefault(i => i?["source"]?.GetValue<string>() == src.Name
                                          && i?["target"]?.GetValue<string>() == tgt.Name);
                    // No entry at all → Default: the source filters the target.
                    var actual = interaction?["type"]?.GetValue<string>() ?? "Default";
                    var gotNoFilter = actual == "NoFilter";
                    // The first page holding both visuals decides the result and later pages are
                    // not examined; the check passes when the found NoFilter state equals the
                    // expected one.
                    return Outcome(gotNoFilter == c.NoFilter,
                        diffs: new() { new($"{p.DisplayName}: {src.Describe()} -> {tgt.Describe()}",
                            c.NoFilter ? "None (no interaction)" : "filters it",
                            gotNoFilter ? "None" : actual) });
                }
                return Outcome(false, $"Could not find {c.Source} and {c.Target} on one page. Were they removed or changed?");

            // A page must be a drill-through target whose parameters use the field.
            case "drillthrough":
                foreach (var p in r.Pages)
                {
                    // Pages not bound as drill-through targets are skipped.
                    if (p.Json["pageBinding"] is not JsonObject b || b["type"]?.GetValue<string>() != "Drillthrough") continue;
                    var filters = b["parameters"]?.AsArray() ?? [];
                    if (filters.Any(x => { var f = ReportModel.Field(x?["fieldExpr"]); return f is not null && Is(f, c.Field); }))
                        return Outcome(true);
                }
                // Pages that use the field only as an ordinary page filter are reported as near
                // misses, pointing to the Drill through well instead.
                var nearMisses = r.Pages.Where(p => p.Json["filterConfig"]?["filters"]?.AsArray()
                    .Any(f => { var ff = ReportModel.Field(f?["field"]); return ff is not null && Is(ff, c.Field); }) == true)
                    .Select(p => new Diff(p.DisplayName, Plain(c.Field) + " in the Drill through well", "page filter"))
                    .ToList();
                return Outcome(false, $"No page is a drill-through target for {Plain(c.Field)}.", nearMisses);

            default:
                // An unrecognised type fails without throwing, so one bad check does not stop the
                // others.
                return Outcome(false, $"Unknown report check type '{c.Type}'.");
        }
    }
}
