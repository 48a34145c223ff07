using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PoomsaeIVR.Replay;

/// <summary>
/// Where what you were replaying is, plus what you marked - which session and cameras it was.
/// </summary>
public sealed class ReviewRecord
{
    public string CreatedAt { get; set; } = string.Empty;
    public string Session { get; set; } = string.Empty;
    public string[] Cameras { get; set; } = [];

    /// <summary>The marks. -1: not marked</summary>
    public int MarkIn { get; set; } = -1;
    public int MarkOut { get; set; } = -1;
    public string MarkInTime { get; set; } = string.Empty;
    public string MarkOutTime { get; set; } = string.Empty;

    /// <summary>The span the playback was keeping, and how much of the recording it covered at the time</summary>
    public int SpanSeconds { get; set; }
    public int StartTick { get; set; }
    public int EndTick { get; set; }
    public int Frames { get; set; }

    /// <summary>The folder this recording is in - reviews live next to it instead of on top of the camera folders</summary>
    public static string FolderFor(string sessionDirectory)
    {
        string? parent = Path.GetDirectoryName(sessionDirectory);
        // For a session folder X/Session1, reviews go to X/Reviews. A path with no parent keeps
        // Reviews inside itself.
        return Path.Combine(string.IsNullOrEmpty(parent) ? sessionDirectory : parent, "Reviews");
    }

    public static string NewPath(string sessionDirectory, DateTime when)
    {
        string folder = FolderFor(sessionDirectory);
        Directory.CreateDirectory(folder);
        // Named to the second, so two saves in the same second share a path and the later one
        // overwrites the earlier.
        return Path.Combine(folder, $"Review_{when:yyyyMMdd-HHmmss}.json");
    }

    public static ReviewRecord? Load(string path)
    {
        // Any read or parse failure gives null, and so does a file holding JSON null.
        try { return JsonSerializer.Deserialize<ReviewRecord>(File.ReadAllText(path)); }
        catch { return null; }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
        }
        catch { }
    }
}
