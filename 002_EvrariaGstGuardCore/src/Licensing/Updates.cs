using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>The latest release as the update feed describes it.</summary>
public sealed record UpdateInfo
{
    [JsonPropertyName("version")]       public string Version { get; init; } = "";
    [JsonPropertyName("mandatory")]     public bool Mandatory { get; init; }
    [JsonPropertyName("releasedAtUtc")] public DateTime? ReleasedAtUtc { get; init; }
    [JsonPropertyName("sizeBytes")]     public long SizeBytes { get; init; }
    [JsonPropertyName("notes")]         public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>The installer's address, absolute or under the feed's base URL.</summary>
    [JsonPropertyName("url")]           public string Url { get; init; } = "";
    /// <summary>SHA-256 of the installer, as hex.</summary>
    [JsonPropertyName("sha256")]        public string Sha256 { get; init; } = "";
}

/// <summary>
/// The update feed on the licence server: what the latest version is, and its installer,
/// downloaded and checked against the size and SHA-256 the feed gave before anyone runs it.
/// </summary>
public sealed class Updates
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _base;

    public Updates(string baseUrl)
    {
        _base = baseUrl.TrimEnd('/');
    }

    /// <summary>The running version (major.minor.build), as LicensingClient sends it.</summary>
    public static string Current => typeof(Updates).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>True when <paramref name="candidate"/> is a later version than
    /// <paramref name="current"/>, part by part as numbers: 1.10 is after 1.9, and 1.2 is 1.2.0.
    /// A version that isn't dotted numbers is never newer.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        var a = Parts(candidate);
        var b = Parts(current);
        if (a is null || b is null)
        {
            return false;
        }
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x > y;
            }
        }
        return false;
    }

    private static int[]? Parts(string? version)
    {
        var parts = (version ?? "").Trim().TrimStart('v', 'V').Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]))
            {
                return null;
            }
        }
        return numbers;
    }

    /// <summary>GET /api/v1/gstguard/updates/latest. HttpRequestException when the server
    /// can't be asked or answers an error, InvalidOperationException when the answer can't be read.</summary>
    public async Task<UpdateInfo> LatestAsync()
    {
        var json = await _http.GetStringAsync(_base + "/api/v1/gstguard/updates/latest");
        UpdateInfo? info;
        try { info = JsonSerializer.Deserialize<UpdateInfo>(json); }
        catch (JsonException) { info = null; }
        if (info is null || info.Version.Length == 0 || info.Url.Length == 0)
        {
            throw new InvalidOperationException("The update server's answer could not be read.");
        }
        return info;
    }

    /// <summary>
    /// Downloads the installer into the temp folder and returns its path. A file whose size or
    /// SHA-256 is not what the feed gave is deleted and an InvalidOperationException says so.
    /// Progress is reported as a fraction from 0 to 1.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress, CancellationToken ct)
    {
        var url = new Uri(new Uri(_base + "/"), info.Url);
        var dir = Path.Combine(Path.GetTempPath(), "GstGuard-updates");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(url.AbsolutePath));

        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            using var body = await resp.Content.ReadAsStreamAsync();
            using var file = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await file.WriteAsync(buffer, 0, read, ct);
                done += read;
                if (info.SizeBytes > 0)
                {
                    progress.Report(Math.Min(1.0, (double)done / info.SizeBytes));
                }
            }
        }

        string hash;
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
        {
            hash = Convert.ToHexString(sha.ComputeHash(stream));
        }
        if (new FileInfo(path).Length != info.SizeBytes
            || !string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException(
                "The downloaded installer is not the one the update server announced, so it was not started. Try again later.");
        }
        return path;
    }
}
