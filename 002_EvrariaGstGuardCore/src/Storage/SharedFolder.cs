using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Evraria.GstGuard.Core.Storage;

/// <summary>
/// Lets several PCs work from one network folder instead of each PC's own data folder.
/// Check validates a folder the user picked or typed, ToNetworkPath turns a mapped
/// drive letter into the network path behind it, and CopyData carries the data that is
/// already on this PC over to the shared folder.
/// </summary>
public static class SharedFolder
{
    /// <summary>
    /// Returns null when the folder exists, is not inside this PC's own data folder
    /// (<paramref name="localDataDirectory"/>) and accepts a file in a "GSTGuard"
    /// subfolder, which is created if needed. Otherwise returns a message for the user.
    /// </summary>
    public static string? Check(string folder, string localDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "Pick a folder.";
        if (!Directory.Exists(folder)) return $"{folder} can't be reached from this PC.";

        // A folder inside the local data folder would look like a share but would not
        // be shared with anyone. Reject it.
        var local = Path.GetFullPath(localDataDirectory).TrimEnd('\\');
        var target = Path.GetFullPath(folder).TrimEnd('\\');
        // Both paths go through GetFullPath and lose any trailing backslash, so relative forms and
        // a trailing separator compare the same.
        if (target.Equals(local, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(local + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return "That folder is inside this PC's own data folder. Pick a folder on " +
                   "the office network.";

        try
        {
            var sub = Path.Combine(folder, "GSTGuard");
            Directory.CreateDirectory(sub);
            // The machine name and a fresh GUID keep two PCs checking the same share at once from
            // writing the same probe file.
            var probe = Path.Combine(sub, $".write-test-{Environment.MachineName}-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex)
        {
            // Any failure is returned as a message for the user, so Check does not throw for an
            // unreachable or read-only share.
            return $"GST Guard can't write to {folder}: {ex.Message}";
        }
    }

    /// <summary>
    /// A mapped drive letter is per-user, so another user on the PC may not have it.
    /// WNetGetConnection turns "L:\work\GSTGuard" into "\\server\work\GSTGuard", which
    /// resolves for any user. Paths that are not on a mapped drive come back trimmed.
    /// </summary>
    public static string ToNetworkPath(string path)
    {
        path = path.Trim().TrimEnd('\\', '/');
        // Only a "X:..." path can be on a mapped drive. UNC and relative paths come back
        // unchanged.
        if (path.Length < 2 || path[1] != ':') return path;
        var sb = new StringBuilder(512);
        // n goes in as the buffer size in characters. A non-zero result (not a mapped drive, not
        // connected) keeps the local path.
        var n = sb.Capacity;
        if (WNetGetConnection(path[..2], sb, ref n) != 0) return path;
        // With "L:" mapped to "\\server", "L:\work\GSTGuard" gives "\\server" + "\work\GSTGuard".
        // The trim stops a doubled separator.
        return sb.ToString().TrimEnd('\\') + path[2..];
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    /// <summary>
    /// Copies every file under one data root to another, skipping temporary files, lock
    /// files and any file the destination already holds in a copy at least as new. The
    /// client list is merged rather than copied over. Returns the number of files copied
    /// plus the number of clients merged.
    /// </summary>
    public static int CopyData(DataPaths from, DataPaths to)
    {
        if (!Directory.Exists(from.Root)) return 0;
        var copied = 0;
        foreach (var src in Directory.EnumerateFiles(from.Root, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from.Root, src);
            if (src.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            // rel is relative to the source root, so only the top-level common\locks folder is
            // skipped, not a "locks" folder deeper down.
            if (rel.StartsWith("common" + Path.DirectorySeparatorChar + "locks",
                    StringComparison.OrdinalIgnoreCase)) continue;
            // The clients file is left out here because MergeInto handles it below. A plain copy
            // would overwrite the destination's clients.
            if (string.Equals(src, from.ClientsFile, StringComparison.OrdinalIgnoreCase)) continue;
            var dst = Path.Combine(to.Root, rel);
            // A destination copy at least as new wins. Running CopyData twice copies nothing the
            // second time, and edits already made on the share are kept.
            if (File.Exists(dst) && File.GetLastWriteTimeUtc(dst) >= File.GetLastWriteTimeUtc(src)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
            copied++;
        }
        copied += Clients.ClientStore.MergeInto(from.ClientsFile, to.ClientsFile);
        return copied;
    }
}
