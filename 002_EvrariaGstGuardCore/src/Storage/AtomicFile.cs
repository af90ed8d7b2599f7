using System.Text.Json;

namespace Evraria.GstGuard.Core.Storage;

/// <summary>
/// Atomic replacement of a small shared file: the content is written to a
/// unique temp file beside it, which is then renamed over the destination, so
/// readers never see the file missing or half-written.
/// </summary>
public static class AtomicFile
{
    /// <summary>Indented JSON used for the stored files.</summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Writes the whole file, replacing any existing content, without ever leaving
    /// the path missing or half-written.
    /// </summary>
    public static void WriteAllText(string path, string content)
    {
        // Create the folder first, so a write into a new folder succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Unique per writer: two machines writing the same notice file produce
        // different temp names, so neither can trample the other's temp. The
        // move over the top then decides which complete version wins.
        var temp = $"{path}.{Environment.MachineName}.{Guid.NewGuid():N}.tmp";
        // If the write fails, the destination keeps its previous content and the partial temp is
        // removed.
        try
        {
            // The temp sits in the same folder, so the move is a rename on the same volume.
            File.WriteAllText(temp, content);
            // Direct rename-over, no delete-then-move.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move nothing is left at temp. A failure here is
            // swallowed so it cannot mask the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch { }
        }
    }

    /// <summary>
    /// Reads a file, retrying an IOException with a short backoff up to the
    /// given number of attempts. Returns null when the file does not exist.
    /// </summary>
    public static string? ReadAllText(string path, int attempts = 5)
    {
        // With the default of 5 attempts, it sleeps 40, 80, 120 and 160 ms. The fifth failure
        // propagates. With 1 attempt or fewer there is no retry.
        for (var i = 1; ; i++)
        {
            // A file deleted between the check and the read raises an IOException, which is
            // retried and then returns null.
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) when (i < attempts) { Thread.Sleep(40 * i); }
        }
    }

    public static void WriteJson<T>(string path, T value)
        => WriteAllText(path, JsonSerializer.Serialize(value, Json));

    public static T? ReadJson<T>(string path)
    {
        var json = ReadAllText(path);
        // A missing file gives default(T), which is not null for value types.
        return json is null ? default : JsonSerializer.Deserialize<T>(json, Json);
    }
}
