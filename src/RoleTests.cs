using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Jalnonia.Grader;

/// <summary>
/// Checks the learner's row-level-security role against an expectation built on the
/// challenge's reference filters. The expectation applies the reference filters explicitly,
/// for the test's user where it has one. Without a user, the learner's side runs on a
/// connection that enforces the role. With a user, the learner's side applies the role's
/// own filters as they are read from the model.
/// </summary>
public sealed class RoleTests
{
    /// <summary>The model's roles, by name.</summary>
    public const string RolesQuery = """
        EVALUATE SELECTCOLUMNS( INFO.ROLES(), "Name", [Name] )
        """;

    /// <summary>Each table permission: the names of its role and its table, and its filter
    /// expression.</summary>
    public const string PermissionsQuery =
        "EVALUATE\n" +
        "VAR RoleRows = SELECTCOLUMNS( INFO.ROLES(), \"RID\", [ID], \"RName\", [Name] )\n" +
        "VAR TableRows = SELECTCOLUMNS( INFO.TABLES(), \"TID\", [ID], \"TName\", [Name] )\n" +
        "RETURN SELECTCOLUMNS( INFO.TABLEPERMISSIONS(),\n" +
        "  \"Role\", VAR rid = [RoleID] RETURN MAXX( FILTER( RoleRows, [RID] = rid ), [RName] ),\n" +
        "  \"Table\", VAR tid = [TableID] RETURN MAXX( FILTER( TableRows, [TID] = tid ), [TName] ),\n" +
        "  \"Filter\", [FilterExpression] )";

    private readonly Challenge _c;
    private readonly IQueryEngine _engine;
    private readonly string _role;
    private IQueryEngine _asRole;
    private string _asRoleError;    // the role connection's error, kept to report it
    private Dictionary<string, List<string>> _columns;                 // column names by table
    private Dictionary<string, string> _learnerFilters;

    private RoleTests(Challenge c, IQueryEngine engine, string role)
    {
        _c = c;
        _engine = engine;
        _role = role;
    }

    /// <summary>The exact name among the model's roles, matched regardless of case.</summary>
    public static string FindRole(IQueryEngine engine, string name) =>
        engine.Query(RolesQuery).Rows.Select(row => Convert.ToString(row[0], CultureInfo.InvariantCulture))
            .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    public static List<TestOutcome> Run(Challenge c, IQueryEngine engine, string role)
    {
        var run = new RoleTests(c, engine, role);
        // ToList runs every test before the finally block; a lazy Select would query the role
        // connection after it is disposed.
        try { return c.Tests.Select(run.RunTest).ToList(); }
        finally { (run._asRole as IDisposable)?.Dispose(); }
    }

    private TestOutcome RunTest(ChallengeTest t)
    {
        TestOutcome Fail(string error) => new TestOutcome(t.Id, t.Name, t.Situation, false, error, new(), 0);
        // A test's own got expression overrides the challenge's.
        var got = t.Got ?? _c.Got;
        if (string.IsNullOrEmpty(got)) return Fail("Grader problem: this test has no got expression. Please report it.");

        QueryResult expected, learner;
        try
        {
            // The expectation: the challenge's reference filters, for the test's user.
            expected = _engine.Query(Build(t, got, Secure(_c.RoleReference, t.AsUser)));
        }
        catch (Exception ex) { return Fail("Grader problem computing the expected result: " + ex.Message); }

        try
        {
            // With a user, the role's filters run explicitly on the main engine so the user
            // functions give the test's user.
            if (t.AsUser == null)
            {
                // No user: the expression as is, on a connection that enforces the role.
                var roleEngine = AsRole();
                if (roleEngine == null) return Fail("Could not connect as the role \"" + _role + "\": " + _asRoleError);
                // No security arguments, since the connection applies the role itself.
                learner = roleEngine.Query(Build(t, got, new List<string>()));
            }
            else
            {
                // A user: the role's own filters, read from the model, with the user
                // functions replaced by the user's name.
                learner = _engine.Query(Build(t, got, Secure(LearnerFilters(), t.AsUser)));
            }
        }
        catch (Exception ex) { return Fail(ex.Message); }

        // A test passes only when the comparison finds no differences.
        var (diffs, count) = Comparer.Diff(Merge(learner, expected, t.GroupBy.Count), _c.Tolerance, 5);
        return new TestOutcome(t.Id, t.Name, t.Situation, count == 0, null, diffs, count);
    }

    private IQueryEngine AsRole()
    {
        // The role connection is tried only once; a failure is kept so later tests report the same
        // message without reconnecting.
        if (_asRole == null && _asRoleError == null)
            try { _asRole = _engine.AsRole(_role); }
            catch (Exception ex) { _asRoleError = ex.Message; }
        return _asRole;
    }

    /// <summary>The expression the learner applies to each table the role filters — that
    /// model role's, read off it.</summary>
    private Dictionary<string, string> LearnerFilters()
    {
        // Filters are read once per run.
        if (_learnerFilters != null) return _learnerFilters;
        var result = _engine.Query(PermissionsQuery);
        _learnerFilters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < result.Rows.Count; i++)
        {
            var row = result.Row(i);
            string Cell(string k) => Convert.ToString(row.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";
            // Only the graded role's permissions, by name ignoring case. Blank filters add no
            // argument. A repeated table keeps the last filter read.
            if (string.Equals(Cell("Role"), _role, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Cell("Filter")))
                _learnerFilters[Cell("Table")] = Cell("Filter");
        }
        return _learnerFilters;
    }

    /// <summary>One SUMMARIZECOLUMNS() argument per filtered table, with the user functions
    /// replaced by the user's name where there is a user.</summary>
    private List<string> Secure(Dictionary<string, string> filters, string user)
    {
        // Columns are read once per run and shared by both sides of every test.
        _columns ??= ReadColumns(_engine);
        return filters.Select(f =>
        {
            // The thrown error fails only this test; RunTest reports it.
            if (!_columns.TryGetValue(f.Key, out var columns) || columns.Count == 0)
                throw new InvalidDataException("The role filters table '" + f.Key + "', which has no columns in this model.");
            // Example: table Sales with columns Region and Amt and filter [Region] = "West" gives
            // FILTER( ALL( 'Sales'[Region], 'Sales'[Amt] ), [Region] = "West" ).
            return SecurityFilter(f.Key, columns, user == null ? f.Value : Substitute(f.Value, user));
        }).ToList();
    }

    private static Dictionary<string, List<string>> ReadColumns(IQueryEngine engine)
    {
        var result = engine.Query(Grader.ColumnsQuery);
        var byTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < result.Rows.Count; i++)
        {
            var row = result.Row(i);
            // RowNumber columns are left out of the lists passed to ALL().
            if (string.Equals(Convert.ToString(row.GetValueOrDefault("Type")), "RowNumber", StringComparison.OrdinalIgnoreCase)) continue;
            var table = Convert.ToString(row.GetValueOrDefault("Table"), CultureInfo.InvariantCulture) ?? "";
            var name = Convert.ToString(row.GetValueOrDefault("Name"), CultureInfo.InvariantCulture) ?? "";
            if (!byTable.TryGetValue(table, out var list)) byTable[table] = list = new();
            list.Add(name);
        }
        return byTable;
    }

    /// <summary>USERPRINCIPALNAME() and USERNAME(), replaced by the user's name as a quoted
    /// string literal, its double quotes doubled.</summary>
    private static readonly Regex UserFunction =
        new Regex(@"\b(USERPRINCIPALNAME|USERNAME)\s*\(\s*\)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: user x"y makes USERNAME() into "x""y". \b keeps names that merely end in USERNAME
    /// from matching.
    /// </summary>
    public static string Substitute(string expr, string user) =>
        UserFunction.Replace(expr, _ => "\"" + user.Replace("\"", "\"\"") + "\"");

    /// <summary>A column reference: the table name quoted, the column name bracketed.</summary>
    public static string Column(string table, string column) =>
        $"'{table.Replace("'", "''")}'[{column.Replace("]", "]]")}]";

    /// <summary>A filter expression over all of the table's columns.</summary>
    public static string SecurityFilter(string table, IEnumerable<string> columns, string expr) =>
        $"FILTER( ALL( {string.Join(", ", columns.Select(c => Column(table, c)))} ), {expr} )";

    /// <summary>
    /// Arguments go in the order grouping, filters, security, then "v". Filter arguments add no
    /// output columns, so "v" lands at index GroupBy.Count.
    /// </summary>
    public static string Build(ChallengeTest t, string got, List<string> security)
    {
        var sb = new StringBuilder("EVALUATE\nSUMMARIZECOLUMNS(");
        foreach (var g in t.GroupBy) sb.Append($" {g},");
        foreach (var f in t.Filters) sb.Append($" {f},");
        foreach (var s in security) sb.Append($"\n  {s},");
        sb.Append($" \"v\", {got} )");
        return sb.ToString();
    }

    /// <summary>One row per combination of grouping values seen in either result, with the
    /// learner's value and the expected one; a side without the row gives null.</summary>
    public static QueryResult Merge(QueryResult learner, QueryResult exp, int keys)
    {
        // Column names come from the expected result when it has more than the grouping columns,
        // otherwise from the learner's.
        var names = (exp.Columns.Count > keys ? exp.Columns : learner.Columns).Take(keys).ToList();
        var m = new QueryResult();
        m.Columns.AddRange(names);
        m.Columns.Add("got");
        m.Columns.Add("exp");
        var gotByKey = new Dictionary<string, object>();
        // The value is at index keys, right after the grouping columns, as Build places it. A
        // later learner row with the same key overwrites an earlier one.
        foreach (var r in learner.Rows) gotByKey[KeyOf(r)] = r[keys];
        var used = new HashSet<string>();
        foreach (var r in exp.Rows)
        {
            var k = KeyOf(r);
            used.Add(k);
            // Rows keep the expected result's order; a key the learner lacks gets null for got.
            m.Rows.Add(r.Take(keys).Append(gotByKey.GetValueOrDefault(k)).Append(r[keys]).ToArray());
        }
        // Rows only the learner returned come last, with null for exp.
        foreach (var r in learner.Rows)
            if (!used.Contains(KeyOf(r))) m.Rows.Add(r.Take(keys).Append(r[keys]).Append(null).ToArray());
        return m;

        // Grouping values joined by \x01 form the row key, so ("a","bc") and ("ab","c") stay
        // distinct. Values that Comparer.Show renders alike share one key.
        string KeyOf(object[] row) => string.Join("\x01", row.Take(keys).Select(Comparer.Show));
    }
}
