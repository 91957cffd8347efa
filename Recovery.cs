/*
 * Saves values as indented JSON and reads them back; JournalEntry records a stage, message and
 * optional exit code.
 */
using System.Text.Json;

namespace IxsaVex;

public record JournalEntry(string Id, Stage Stage, string Message, int? ExitCode);

public static class Storage
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string partial = path + ".tmp";
        // The JSON passes through Privacy.Redact into a .tmp file, which then replaces path.
        File.WriteAllText(partial, Privacy.Redact(JsonSerializer.Serialize(value, Json)));
        File.Move(partial, path, true);
    }

    public static T? Read<T>(string path)
    {
        // Any failure, such as a missing file or malformed JSON, yields default.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
        catch { return default; }
    }
}
