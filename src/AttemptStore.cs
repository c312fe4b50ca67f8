/*
 * Keeps per-challenge attempt counts and solved flags in a JSON file, which is loaded once into a
 * dictionary at construction and rewritten whole after every Record. Load and Save swallow errors.
 * An unreadable file therefore starts empty, and a failed save leaves the counts only in memory.
 */
using System.Text.Json;

namespace Jalnonia.Grader;

// Local attempt counts and solved flags, kept with the tool (not the pack) so editorials
// can be locked/unlocked per attempt.
public sealed class AttemptRecord
{
    public int Attempts { get; set; }
    public bool Solved { get; set; }
}

public sealed class AttemptStore
{
    /// <summary>
    /// With 3, an unsolved challenge stays locked after two attempts and unlocks when the third is
    /// recorded.
    /// </summary>
    public const int AttemptsForEditorial = 3;
    private readonly string _path;
    private readonly Dictionary<string, AttemptRecord> _records;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public AttemptStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalnonia", "attempts.json");
        _records = Load(_path);
    }

    private static Dictionary<string, AttemptRecord> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, AttemptRecord>>(File.ReadAllText(path), Options)
                       ?? new();
        }
        catch (Exception) { /* corrupt store → start fresh, never fail the grader */ }
        return new();
    }

    /// <summary>
    /// An unknown id gets a fresh record that is not stored, so changing it persists nothing; only
    /// Record adds entries.
    /// </summary>
    public AttemptRecord Get(string challengeId)
        => _records.TryGetValue(challengeId, out var r) ? r : new AttemptRecord();

    public bool EditorialUnlocked(string challengeId)
    {
        var r = Get(challengeId);
        return r.Solved || r.Attempts >= AttemptsForEditorial;
    }

    public AttemptRecord Record(string challengeId, bool passed)
    {
        if (!_records.TryGetValue(challengeId, out var r))
            _records[challengeId] = r = new AttemptRecord();
        // Every call counts as an attempt, pass or fail, and Solved is never set back to false.
        r.Attempts++;
        if (passed) r.Solved = true;
        Save();
        return r;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_records, Options));
        }
        catch (Exception) { /* best effort */ }
    }
}
