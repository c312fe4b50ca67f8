/*
 * Appends one JSON object per line to a local file for grader runs, hints, editorial views and
 * website launches, and reads them back. Each public event method builds a small JsonObject and
 * passes it to Write, which puts the UTC time and the constructor's version first, appends the
 * line and swallows any failure. Read parses the file line by line. Export joins that list with
 * the attempt counts from AttemptStore into one indented JSON document.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalnonia.Grader;

// Records ONLY those things the grader already creates: runs, hints, editorials, website
// launches. No typing capture, no content analysis, no cheat scoring. Stored locally.
public sealed class ActivityLog
{
    private readonly string _path;
    private readonly string _version;

    public ActivityLog(string version, string? path = null)
    {
        _version = version;
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalnonia", "log.jsonl");
    }

    /// <summary>
    /// passed and total are JSON null unless the status is Graded, while failing lists every
    /// outcome id whose Passed is false. For example, a Graded result with five outcomes, two of
    /// them failing, logs passed 3, total 5 and those two ids.
    /// </summary>
    public void Run(string challengeId, GradeResult r)
        => Write(new JsonObject
        {
            ["event"] = "run",
            ["challenge"] = challengeId,
            ["status"] = r.Status.ToString(),
            ["passed"] = r.Status == RunStatus.Graded ? r.Passed : null,
            ["total"] = r.Status == RunStatus.Graded ? r.Total : null,
            ["failing"] = new JsonArray(r.All.Where(t => !t.Passed)
                                            .Select(t => (JsonNode?)JsonValue.Create(t.Id)).ToArray()),
        });

    public void Hint(string challengeId, int level)
        => Write(new JsonObject { ["event"] = "hint", ["challenge"] = challengeId, ["level"] = level });

    public void Editorial(string challengeId)
        => Write(new JsonObject { ["event"] = "editorial", ["challenge"] = challengeId });

    public void Website(string challengeId)
        => Write(new JsonObject { ["event"] = "website", ["challenge"] = challengeId });

    private void Write(JsonObject entry)
    {
        try
        {
            var stamped = new JsonObject { ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                                           ["version"] = _version };
            // Each value is cloned because a JsonNode can belong to only one parent. Entry keys
            // named time or version would overwrite the stamp.
            foreach (var (k, v) in entry) stamped[k] = v?.DeepClone();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The trailing newline keeps exactly one object per line, which Read relies on.
            File.AppendAllText(_path, stamped.ToJsonString() + Environment.NewLine);
        }
        catch (Exception) { /* the log is a convenience; it must never break a run */ }
    }

    // Every event, oldest first.
    public List<JsonNode> Read()
    {
        var events = new List<JsonNode>();
        try
        {
            if (!File.Exists(_path)) return events;
            foreach (var line in File.ReadAllLines(_path))
            {
                // A line that fails to parse, including a blank one, is skipped on its own, so one
                // bad line loses only that event.
                try { var n = JsonNode.Parse(line); if (n != null) events.Add(n); }
                catch (JsonException) { }
            }
        }
        catch (Exception) { }
        // A missing file, or a failure while reading the file, returns an empty list.
        return events;
    }

    // Progress for each attempted challenge plus the full log, as indented JSON.
    public string Export(AttemptStore attempts, IEnumerable<Challenge> challenges)
        => new JsonObject
        {
            ["kind"] = "jalnonia-results",
            ["format"] = 1,
            ["version"] = _version,
            ["exported"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["progress"] = new JsonObject(challenges
                .Select(c => new KeyValuePair<string, JsonNode?>(c.Id, new JsonObject
                {
                    ["attempts"] = attempts.Get(c.Id).Attempts,
                    ["solved"] = attempts.Get(c.Id).Solved,
                }))
                .Where(kv => kv.Value!["attempts"]!.GetValue<int>() > 0)),
            ["log"] = new JsonArray(Read().Select(n => (JsonNode?)n.DeepClone()).ToArray()),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
}
