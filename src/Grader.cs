using System.Globalization;

namespace Jalnonia.Grader;

/// <summary>
/// Grades a challenge against the open model: its tests, model checks, table checks and report checks.
///
/// INFO.VIEW.COLUMNS() does not carry the column properties (SummarizeBy, SortByColumn, IsHidden,
/// IsKey), so they are read from INFO.COLUMNS() and joined back by ID.
///
/// Names are resolved with COALESCE( ExplicitName, InferredName ), because a column the engine
/// infers has no ExplicitName at all.
/// </summary>
public static class Grader
{
    /// <summary>
    /// These aliases are the exact field names that RunModelCheck reads, such as FromTable and
    /// ToCardinality.
    /// </summary>
    private const string RelationshipsQuery =
        "EVALUATE SELECTCOLUMNS( INFO.VIEW.RELATIONSHIPS(),\r\n" +
        "  \"Name\", [Name], \"IsActive\", [IsActive], \"CrossFilteringBehavior\", [CrossFilteringBehavior],\r\n" +
        "  \"FromTable\", [FromTable], \"FromColumn\", [FromColumn], \"FromCardinality\", [FromCardinality],\r\n" +
        "  \"ToTable\", [ToTable], \"ToColumn\", [ToColumn], \"ToCardinality\", [ToCardinality],\r\n" +
        "  \"SecurityFilteringBehavior\", [SecurityFilteringBehavior] )";

    /// <summary>
    /// R holds INFO.COLUMNS() keyed by ID, and each view row looks itself up by its own ID. A
    /// SummarizeBy code outside 1 to 8 yields blank. SortByColumn needs a second lookup to turn the
    /// sort column's ID into its name. Booleans are emitted as the text "True"/"False" because
    /// model checks compare text.
    /// </summary>
    internal const string ColumnsQuery =
        "EVALUATE\r\n" +
        "VAR R = SELECTCOLUMNS( INFO.COLUMNS(), \"RID\", [ID], \"RName\", COALESCE( [ExplicitName], [InferredName] ),\r\n" +
        "  \"RSB\", [SummarizeBy], \"RSort\", [SortByColumnID],\r\n" +
        "  \"RHid\", IF( [IsHidden], \"True\", \"False\" ), \"RKey\", IF( [IsKey], \"True\", \"False\" ) )\r\n" +
        "RETURN SELECTCOLUMNS( INFO.VIEW.COLUMNS(),\r\n" +
        "  \"Table\", [Table], \"DataType\", [DataType], \"DataCategory\", [DataCategory], \"Type\", [Type],\r\n" +
        "  \"Name\", VAR c = [ID] RETURN MAXX( FILTER( R, [RID] = c ), [RName] ),\r\n" +
        "  \"SummarizeBy\", VAR c = [ID] RETURN SWITCH( MAXX( FILTER( R, [RID] = c ), [RSB] ),\r\n" +
        "    1, \"Default\", 2, \"None\", 3, \"Sum\", 4, \"Min\", 5, \"Max\", 6, \"Count\", 7, \"Average\", 8, \"DistinctCount\" ),\r\n" +
        "  \"SortByColumn\", VAR c = [ID] VAR s = MAXX( FILTER( R, [RID] = c ), [RSort] ) RETURN MAXX( FILTER( R, [RID] = s ), [RName] ),\r\n" +
        "  \"IsHidden\", VAR c = [ID] RETURN MAXX( FILTER( R, [RID] = c ), [RHid] ),\r\n" +
        "  \"IsKey\", VAR c = [ID] RETURN MAXX( FILTER( R, [RID] = c ), [RKey] ) )";

    /// <summary>
    /// A blank DataCategory reads as "Regular", so a check can match ordinary tables by name.
    /// </summary>
    private const string TablesQuery =
        "EVALUATE SELECTCOLUMNS( INFO.TABLES(), \"Name\", [Name], \"DataCategory\", COALESCE( [DataCategory], \"Regular\" ),\r\n" +
        "  \"IsHidden\", IF( [IsHidden], \"True\", \"False\" ) )";

    /// <summary>
    /// Which starter this file is built for, or null if it was not made by Jalnonia.
    /// </summary>
    public static string? ReadStarterId(IQueryEngine engine)
    {
        // Any failure, including the _Jalnonia table being absent, reads as "not a Jalnonia file"
        // rather than as an error.
        try
        {
            var rows = engine.Query("EVALUATE ROW( \"id\", SELECTEDVALUE( _Jalnonia[StarterID] ) )").Rows;
            return rows.Count == 0 ? null : Convert.ToString(rows[0][0], CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a measure with this name is in the model.
    /// </summary>
    public static bool MeasureExists(IQueryEngine engine, string name)
    {
        // Every measure is read on each call, and names compare case-insensitively.
        var rows = engine.Query("EVALUATE INFO.VIEW.MEASURES()");
        var nameIx = rows.Columns.FindIndex(n => n.Equals("Name", StringComparison.OrdinalIgnoreCase));
        // If the column were ever missing the intent is to surface that, not to silently
        // report no measures.
        if (nameIx < 0)
        {
            throw new InvalidDataException("INFO.VIEW.MEASURES() returned no Name column.");
        }
        return rows.Rows.Any(row => string.Equals(Convert.ToString(row[nameIx]), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each gate returns early with its own status, in this order: starter, measure, role, readable
    /// report. Only a file that passes all of them is graded, so the learner gets one actionable
    /// message.
    /// </summary>
    public static GradeResult Run(Challenge c, IQueryEngine engine, string? inlineMeasureDax = null, string? reportDefinition = null)
    {
        var starter = ReadStarterId(engine);

        if (starter is null)
        {
            return new GradeResult { Status = RunStatus.NotAKaraniFile, Message = "This file has no _Jalnonia table. Open a Jalnonia starter file." };
        }

        if (!starter.Equals(c.Starter, StringComparison.OrdinalIgnoreCase))
        {
            return new GradeResult
            {
                Status = RunStatus.WrongStarter,
                Message = $"\"{c.Title}\" needs the {c.Starter} starter, but this file is {starter}.",
            };
        }

        // A challenge that builds a measure names it, and the grade checks it exists before
        // asking the engine to evaluate it. An inline expression is exempt, because it is
        // substituted for the name and need never exist in the model.
        if (c.Measure is not null && inlineMeasureDax is null && !MeasureExists(engine, c.Measure))
        {
            return new GradeResult
            {
                Status = RunStatus.MissingMeasure,
                Message = "No measure named [" + c.Measure + "] was found. Create it (exact name) and run again.",
            };
        }

        string? role = null;
        // The assignment keeps the role's exact name for the role tests. It stays null when the
        // challenge names no role.
        if (c.Role is not null && (role = RoleTests.FindRole(engine, c.Role)) is null)
        {
            return new GradeResult
            {
                Status = RunStatus.MissingRole,
                Message = "No role named \"" + c.Role + "\" was found. Create it in Modeling > Manage roles (exact name) and run again.",
            };
        }

        // A check against the saved report reads the report definition from disk rather than
        // the model, and it has to be readable before any test runs.
        ReportModel? report = null;

        // The report is loaded only for challenges with report checks; otherwise reportDefinition
        // is ignored.
        if (c.ReportChecks.Count > 0)
        {
            if (reportDefinition is null)
            {
                return new GradeResult
                {
                    Status = RunStatus.NeedsReport,
                    Message = "This challenge checks your saved report, and Jalnonia doesn't know where the file is. " +
                              "Choose the .pbip file you opened, then run again.",
                };
            }
            try
            {
                report = ReportModel.Load(reportDefinition);
            }
            catch (Exception e)
            {
                return new GradeResult
                {
                    Status = RunStatus.NeedsReport,
                    Message = "Could not read the saved report in " + reportDefinition + ": " + e.Message,
                };
            }
        }

        var result = new GradeResult { Status = RunStatus.Graded, ReportSavedAt = report?.SavedAt };

        // A role challenge runs the role tests instead of c.Tests, never both.
        if (role is not null)
        {
            result.Tests.AddRange(RoleTests.Run(c, engine, role));
        }
        else
        {
            foreach (var t in c.Tests)
            {
                result.Tests.Add(RunTest(c, t, engine, inlineMeasureDax));
            }
        }

        // One query per source serves every model check that reads it.
        var cache = new Dictionary<string, (QueryResult? Rows, string? Error)>(StringComparer.OrdinalIgnoreCase);
        // An empty source means relationships. The cache is case-insensitive and also stores
        // failures, so an unknown source or a failed query gives the same error to every check
        // that names it.
        foreach (var m in c.ModelChecks)
        {
            var source = string.IsNullOrEmpty(m.Source) ? "relationships" : m.Source;
            if (!cache.TryGetValue(source, out var cached))
            {
                var q = source.ToLowerInvariant() switch
                {
                    "relationships" => RelationshipsQuery,
                    "columns" => ColumnsQuery,
                    "tables" => TablesQuery,
                    _ => null,
                };
                if (q is null)
                {
                    cached = (null, "Unknown model check source '" + source + "'.");
                }
                else
                {
                    try
                    {
                        cached = (engine.Query(q), null);
                    }
                    catch (Exception e)
                    {
                        cached = (null, e.Message);
                    }
                }
                cache[source] = cached;
            }
            // A check whose source failed fails with that error and reports zero failing rows.
            result.ModelChecks.Add(cached.Rows is null
                ? new TestOutcome(m.Id, m.Name, m.Situation, false, cached.Error, new List<Diff>(), 0)
                : RunModelCheck(m, source, cached.Rows));
        }
        // Checked by comparing the view's own rows against the reference.
        if (c.TableChecks.Count > 0)
        {
            foreach (var t in c.TableChecks)
            {
                result.TableChecks.Add(RunTableCheck(c, t, engine));
            }
        }

        if (report is not null)
        {
            foreach (var check in c.ReportChecks)
            {
                result.ReportChecks.Add(ReportChecks.Run(check, report));
            }
        }

        return result;
    }

    /// <summary>
    /// Missing references, a missing source folder and builder exceptions are worded as grader
    /// problems. This way the learner does not chase them in their own model. Query errors are
    /// passed through as the learner's.
    /// </summary>
    private static TestOutcome RunTableCheck(Challenge c, TableCheck t, IQueryEngine engine)
    {
        TestOutcome Fail(string error) =>
            new(t.Id, t.Name, t.Situation, false, error, new List<Diff>(), 0);

        var build = References.Find(t.Reference);
        if (build is null)
        {
            return Fail("Grader problem: no reference '" + t.Reference + "'. Please report it.");
        }
        // The source files, not the learner's working copies: the reference is recomputed
        // from the content, so no file the learner can write can stand in for it.
        var files = SourceFiles.Find(c.Folder);
        if (files is null)
        {
            return Fail("Grader problem: the source files folder is missing. Reinstall Jalnonia.");
        }
        ExpectedTable expected;
        try
        {
            expected = build(files);
        }
        catch (Exception e)
        {
            return Fail("Grader problem building the expected table: " + e.Message);
        }
        QueryResult got;
        try
        {
            got = engine.Query(t.Query);
        }
        catch (Exception e)
        {
            return Fail(e.Message);
        }
        var (diffs, failing, warning) = TableComparer.Compare(expected, got, t.Key, c.Tolerance);
        // A warning alone fails the check, even with no failing rows.
        return new TestOutcome(t.Id, t.Name, t.Situation, warning is null && failing == 0, warning, diffs, failing);
    }

    /// <summary>
    /// Any exception, from building or running the query or from a result without got/exp, becomes
    /// a failed outcome. The remaining tests still run.
    /// </summary>
    private static TestOutcome RunTest(Challenge c, ChallengeTest t, IQueryEngine engine, string? inline)
    {
        try
        {
            var results = engine.Query(QueryBuilder.Build(c, t, inline));
            var (diffs, failing) = Comparer.Diff(results, c.Tolerance);
            return new TestOutcome(t.Id, t.Name, t.Situation, failing == 0, null, diffs, failing);
        }
        catch (Exception e)
        {
            return new TestOutcome(t.Id, t.Name, t.Situation, false, e.Message, new List<Diff>(), 0);
        }
    }

    /// <param name="rows">One row per relationship, column or table, depending on the source.</param>
    private static TestOutcome RunModelCheck(ModelCheck m, string source, QueryResult rows)
    {
        // An absent field shows as "?" and a blank value as "".
        string Cell(int i, string k) => rows.Row(i).TryGetValue(k, out var v)
            ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
            : "?";
        // Every field must be present and equal one of its alternatives. An empty dictionary
        // matches every row, so an empty Where puts all rows in scope. For example, "Single|Both"
        // accepts either value.
        bool Match(int i, Dictionary<string, string> fields) =>
            fields.All(kv =>
            {
                if (!rows.Row(i).TryGetValue(kv.Key, out var v))
                {
                    return false;
                }
                var actual = Convert.ToString(v, CultureInfo.InvariantCulture);
                // "|" splits alternatives, so a field can accept more than one value.
                return kv.Value.Split('|').Any(alt =>
                    string.Equals(actual, alt, StringComparison.OrdinalIgnoreCase));
            });
        var label = source.ToLowerInvariant() switch
        {
            "columns" => "column",
            "tables" => "table",
            _ => "relationship",
        };

        var wanted = string.Join(", ", m.Match.Select(kv => kv.Key + "=" + kv.Value));
        string Found(int i)
        {
            // Say the item back to the learner rather than making them go and look for it.
            return source.ToLowerInvariant() switch
            {
                "relationships" =>
                $"{Cell(i, "FromTable")}[{Cell(i, "FromColumn")}] ({Cell(i, "FromCardinality")}) -> " +
                $"{Cell(i, "ToTable")}[{Cell(i, "ToColumn")}] ({Cell(i, "ToCardinality")}), {Cell(i, "CrossFilteringBehavior")}",
                "columns" => Cell(i, "Table") + "[" + Cell(i, "Name") + "]",
                _ => Cell(i, "Name"),
            };
        }
        var all = Enumerable.Range(0, rows.Rows.Count).ToList();
        var where = all.Where(i => Match(i, m.Where)).ToList();

        switch (m.Type)
        {
            case "row_exists":
            {
                var ok = where.Any(i => Match(i, m.Match));
                // Near misses are shown only when Where narrowed the scope; with no Where, every
                // row would be a candidate. At most 5 are shown, with their actual values for the
                // Match keys.
                var shown = ok || m.Where.Count == 0
                    ? new List<Diff>()
                    : where.Take(5).Select(i => new Diff(Found(i), wanted, string.Join(", ", m.Match.Keys.Select(k => k + "=" + Cell(i, k))))).ToList();
                return new TestOutcome(m.Id, m.Name, m.Situation, ok,
                    ok ? null : "No " + label + " in the model matches.", shown, shown.Count);
            }
            case "all_rows":
            {
                // An empty scope fails instead of passing vacuously.
                if (where.Count == 0)
                {
                    return new TestOutcome(m.Id, m.Name, m.Situation, false,
                        "No " + label + " in the model to check.", new List<Diff>(), 0);
                }
                var off = where.Where(i => !Match(i, m.Match)).ToList();
                // The failing count covers every off row, but only the first 5 are shown. For
                // relationships the got side says "different", because Found already spells out
                // the relationship.
                return new TestOutcome(m.Id, m.Name, m.Situation, off.Count == 0, null,
                    off.Take(5).Select(i => new Diff(Found(i), wanted, source.Equals("relationships", StringComparison.OrdinalIgnoreCase) ? "different" : string.Join(", ", m.Match.Keys.Select(k => k + "=" + Cell(i, k))))).ToList(), off.Count);
            }
            default:
                return new TestOutcome(m.Id, m.Name, m.Situation, false,
                    "Unknown model check type '" + m.Type + "'.", new List<Diff>(), 0);
        }
    }
}
