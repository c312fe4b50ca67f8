// Stands in for the Analysis Services engine inside Power BI Desktop, which can't run here
// (and ADOMD.NET refuses to connect off Windows). It answers the queries this library sends
// from a JSON file that describes the open model, and throws for any other query.
//
// The file: { "tables": [ { "Name", "columns": [ { "Name", "DataType", ... } ], "rows": [ [ ... ] ], ... } ],
//             "measures": [ { "Table", "Name", "Expression" } ],
//             "roles": [ { "Name", "filters": { "<table>": "<filter expression>" } } ],
//             "relationships": [ { "FromTable", "FromColumn", ... } ] }
// Other keys of a table or column are the properties that model checks read (IsHidden, SummarizeBy, ...).
using System.Globalization;
using System.Text.Json.Nodes;

namespace Jalnonia.Grader.Stubs;

public sealed class ModelFileEngine : IQueryEngine
{
    private static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly JsonObject _model;
    internal Dictionary<string, ModelTable> Tables { get; }
    internal Dictionary<string, string> Measures { get; }

    private ModelFileEngine(JsonObject model, Dictionary<string, ModelTable> tables)
    {
        _model = model;
        Tables = tables;
        Measures = Items("measures").ToDictionary(m => Text(m, "Name"), m => Text(m, "Expression"), StringComparer.OrdinalIgnoreCase);
    }

    public static ModelFileEngine Load(string path)
    {
        var model = JsonNode.Parse(File.ReadAllText(path), Options)!.AsObject();
        var tables = new Dictionary<string, ModelTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in model["tables"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var columns = t["columns"]!.AsArray().Select(c => c!.AsObject()).ToList();
            var rows = t["rows"]?.AsArray().Select(r => r!.AsArray()
                .Select((v, i) => Typed(v, Text(columns[i], "DataType"))).ToArray()).ToList() ?? [];
            tables[Text(t, "Name")] = new(Text(t, "Name"), t, columns.Select(c => Text(c, "Name")).ToList(), columns, rows);
        }
        return new(model, tables);
    }

    public QueryResult Query(string dax) => Info(dax) ?? new DaxQuery(this).Run(dax);

    /// <summary>The role's own connection: every table it filters keeps only the rows its filter lets through.</summary>
    public IQueryEngine AsRole(string role)
    {
        var r = Items("roles").FirstOrDefault(r => string.Equals(Text(r, "Name"), role, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"The role '{role}' does not exist in this model.");
        var tables = new Dictionary<string, ModelTable>(Tables, StringComparer.OrdinalIgnoreCase);
        foreach (var (table, filter) in r["filters"]?.AsObject() ?? [])
        {
            var t = Tables[table];
            tables[t.Name] = t with { Rows = t.Rows.Where(new DaxQuery(this).RowFilter(t.Name, filter!.GetValue<string>())).ToList() };
        }
        return new ModelFileEngine(_model, tables);
    }

    /// <summary>The INFO queries of Grader and RoleTests, one row per item of the model under the
    /// names those queries give; null when the query reads no INFO function.</summary>
    private QueryResult? Info(string dax)
    {
        if (dax.Contains("INFO.TABLEPERMISSIONS()"))
            return Result(["Role", "Table", "Filter"], Items("roles").SelectMany(r => (r["filters"]?.AsObject() ?? [])
                .Select(f => new object?[] { Text(r, "Name"), f.Key, Value(f.Value) })));
        if (dax.Contains("INFO.VIEW.COLUMNS()"))
            return Result(["Table", "DataType", "DataCategory", "Type", "Name", "SummarizeBy", "SortByColumn", "IsHidden", "IsKey"],
                Tables.Values.SelectMany(t => t.ColumnJson.Select(c => new[]
                {
                    t.Name, Value(c["DataType"]), Value(c["DataCategory"]), Value(c["Type"]) ?? "Data", Text(c, "Name"),
                    Value(c["SummarizeBy"]), Value(c["SortByColumn"]), Flag(c, "IsHidden"), Flag(c, "IsKey"),
                })));
        if (dax.Contains("INFO.VIEW.RELATIONSHIPS()"))
        {
            string[] names = ["Name", "IsActive", "CrossFilteringBehavior", "FromTable", "FromColumn", "FromCardinality",
                              "ToTable", "ToColumn", "ToCardinality", "SecurityFilteringBehavior"];
            return Result(names, Items("relationships").Select(r => names.Select(n => Value(r[n])).ToArray()));
        }
        if (dax.Contains("INFO.VIEW.MEASURES()"))
            return Result(["Table", "Name", "Expression"],
                Items("measures").Select(m => new[] { Value(m["Table"]), Value(m["Name"]), Value(m["Expression"]) }));
        if (dax.Contains("INFO.ROLES()"))
            return Result(["Name"], Items("roles").Select(r => new[] { Value(r["Name"]) }));
        if (dax.Contains("INFO.TABLES()"))
            return Result(["Name", "DataCategory", "IsHidden"],
                Tables.Values.Select(t => new[] { t.Name, Value(t.Json["DataCategory"]) ?? "Regular", Flag(t.Json, "IsHidden") }));
        if (dax.Contains("INFO."))
            throw new NotSupportedException("The model stand-in does not answer this INFO query.");
        return null;
    }

    private IEnumerable<JsonObject> Items(string key) => _model[key]?.AsArray().OfType<JsonObject>() ?? [];

    private static string Text(JsonObject o, string key) => o[key]?.GetValue<string>() ?? "";

    // Model checks compare text, so the INFO queries give these flags as "True"/"False".
    private static string Flag(JsonObject o, string key) => o[key]?.GetValue<bool>() == true ? "True" : "False";

    private static QueryResult Result(string[] columns, IEnumerable<object?[]> rows)
    {
        var r = new QueryResult();
        r.Columns.AddRange(columns);
        r.Rows.AddRange(rows);
        return r;
    }

    private static object? Value(JsonNode? n) => n?.GetValueKind() switch
    {
        null or System.Text.Json.JsonValueKind.Null => null,
        System.Text.Json.JsonValueKind.String => n.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => n.AsValue().TryGetValue<long>(out var l) ? l : (object)n.GetValue<double>(),
        System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => n.GetValue<bool>(),
        _ => n.ToJsonString(),
    };

    /// <summary>A cell as the engine types it: whole numbers as long, other numbers as double,
    /// DateTime columns as DateTime, blank as null.</summary>
    private static object? Typed(JsonNode? n, string dataType) => n is null ? null : dataType switch
    {
        "Int64" => n.GetValue<long>(),
        "Double" or "Decimal" => n.GetValue<double>(),
        "DateTime" => DateTime.Parse(n.GetValue<string>(), CultureInfo.InvariantCulture),
        "Boolean" => n.GetValue<bool>(),
        _ => Value(n),
    };
}

internal sealed record ModelTable(string Name, JsonObject Json, List<string> Columns, List<JsonObject> ColumnJson, List<object?[]> Rows);
