/*
 * Runs DAX against an Analysis Services server through ADOMD.NET and copies each result set into a
 * QueryResult of column names and object rows. AdomdEngine opens its connection in the constructor
 * and keeps it until Dispose. AsRole opens a separate engine with the Roles property set, and
 * ListDatabases uses its own short-lived connection.
 */
using Microsoft.AnalysisServices.AdomdClient;

namespace Jalnonia.Grader;

public sealed class QueryResult
{
    public List<string> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();

    /// <summary>
    /// Keys ignore case, and a repeated column name keeps its last value. With columns got and exp,
    /// Row(0)["GOT"] returns the first row's got value.
    /// </summary>
    public Dictionary<string, object?> Row(int i)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < Columns.Count; c++) d[Columns[c]] = Rows[i][c];
        return d;
    }

    // [Region Code] -> Region Code; anything else unchanged.
    public static string NormalizeName(string name) =>
        name.Length > 2 && name[0] == '[' && name[^1] == ']' ? name[1..^1] : name;
}

public interface IQueryEngine
{
    QueryResult Query(string dax);

    // A new connection evaluating with RLS enforced as the role.
    // Same semantics as XMLA's Roles connection property.
    IQueryEngine AsRole(string role)
        => throw new NotSupportedException("This engine can't connect as a role.");
}

public sealed class AdomdEngine : IQueryEngine, IDisposable
{
    private readonly AdomdConnection _conn;
    private readonly string _server, _database;

    public AdomdEngine(string server, string database, string? role = null)
    {
        _server = server;
        _database = database;
        // The builder quotes values as needed, and Roles is added only when a role is given.
        var cs = new System.Data.Common.DbConnectionStringBuilder
        {
            ["Data Source"] = server,
            ["Initial Catalog"] = database,
        };
        if (role != null) cs["Roles"] = role;
        _conn = new AdomdConnection(cs.ConnectionString);
        _conn.Open();
    }

    /// <summary>
    /// The returned engine holds its own open connection, which the caller must dispose.
    /// </summary>
    public IQueryEngine AsRole(string role) => new AdomdEngine(_server, _database, role);

    public static List<string> ListDatabases(string server)
    {
        using var conn = new AdomdConnection("Data Source=" + server);
        conn.Open();
        var dt = conn.GetSchemaDataSet("DBSCHEMA_CATALOGS", null).Tables[0];
        return dt.Rows.Cast<System.Data.DataRow>().Select(r => r["CATALOG_NAME"]?.ToString() ?? "").ToList();
    }

    public QueryResult Query(string dax)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = dax;
        using var rdr = cmd.ExecuteReader();

        var qr = new QueryResult();
        for (int i = 0; i < rdr.FieldCount; i++)
            qr.Columns.Add(QueryResult.NormalizeName(rdr.GetName(i)));

        while (rdr.Read())
        {
            var row = new object?[rdr.FieldCount];
            // Database nulls become null, so callers need no DBNull check.
            for (int i = 0; i < row.Length; i++) row[i] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
            qr.Rows.Add(row);
        }
        return qr;
    }

    public void Dispose() => _conn.Dispose();
}
