/*
 * Describes a challenge read from JSON whose keys are snake_case and matched case-insensitively,
 * so model_checks fills ModelChecks and role_reference fills RoleReference. LoadAll loads each
 * *.json file directly in a directory, sorted by path. Load records the file's absolute folder in
 * Folder, which the JSON never sets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnonia.Grader;

public sealed class Challenge
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Difficulty { get; set; } = "";
    public string Topic { get; set; } = "";

    public string? Measure { get; set; }
    /// <summary>
    /// When set, QueryBuilder evaluates this expression as the candidate value instead of the
    /// bracketed Measure name.
    /// </summary>
    public string? Got { get; set; }
    public double Tolerance { get; set; }
    public string? Role { get; set; }

    public string Starter { get; set; } = "";

    // The expected solution, graded against the candidate by value.
    public string Reference { get; set; } = "";

    public List<ChallengeTest> Tests { get; set; } = new();

    public List<ModelCheck> ModelChecks { get; set; } = new();

    public List<TableCheck> TableChecks { get; set; } = new();

    public List<ReportCheck> ReportChecks { get; set; } = new();

    // Per-role expected solution.
    public Dictionary<string, string> RoleReference { get; set; } = new();

    public List<string> Hints { get; set; } = new();
    public Editorial Editorial { get; set; } = new();

    public static Challenge Load(string path)
    {
        // Only a file holding the JSON literal null reaches this exception; malformed JSON throws
        // JsonException from Deserialize instead.
        var c = JsonSerializer.Deserialize<Challenge>(File.ReadAllText(path), Options)
                ?? throw new InvalidDataException("Empty challenge file: " + path);
        c.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        return c;
    }

    [JsonIgnore] public string Folder { get; set; } = "";

    /// <summary>
    /// Any file that fails to load aborts the whole call, since exceptions from Load propagate.
    /// </summary>
    public static List<Challenge> LoadAll(string dir)
        => Directory.GetFiles(dir, "*.json").OrderBy(f => f).Select(Load).ToList();
}

public sealed class ChallengeTest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Situation { get; set; } = "";

    /// <summary>
    /// QueryBuilder inserts each group-by column and filter verbatim into SUMMARIZECOLUMNS, and the
    /// group-by columns again into ORDER BY.
    /// </summary>
    public List<string> GroupBy { get; set; } = new();
    public List<string> Filters { get; set; } = new();

    public string? Got { get; set; }

    public string? AsUser { get; set; }
}

public sealed class ModelCheck
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Situation { get; set; } = "";

    public string Type { get; set; } = "";

    /// <summary>
    /// Defaults to relationships when the JSON omits the key.
    /// </summary>
    public string Source { get; set; } = "relationships";

    public Dictionary<string, string> Where { get; set; } = new();

    public Dictionary<string, string> Match { get; set; } = new();
}

public sealed class TableCheck
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Situation { get; set; } = "";

    public string Query { get; set; } = "";

    public string Reference { get; set; } = "";

    public List<string> Key { get; set; } = new();
}

public sealed class Editorial
{
    public string Trap { get; set; } = "";
    public string Fix { get; set; } = "";
    public string Why { get; set; } = "";
    public string Rule { get; set; } = "";
}
