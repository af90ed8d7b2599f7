using System.Text.Json;
using System.Text.Json.Serialization;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core;

public sealed class AppSettings
{
    /// <summary>
    /// The same variable overrides both defaults, so when it is set the per-user and machine-wide
    /// folders are one folder.
    /// </summary>
    public static string DefaultLocalDataDirectory =>
        Environment.GetEnvironmentVariable("GSTGUARD_DATA_DIR") is { Length: > 0 } dataDir
            ? dataDir
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evraria", "GSTGuard");

    public static string DefaultMachineDataDirectory =>
        Environment.GetEnvironmentVariable("GSTGUARD_DATA_DIR") is { Length: > 0 } dataDir
            ? dataDir
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Evraria", "GSTGuard");

    public bool SidebarCollapsed { get; set; }

    public bool SetupDone { get; set; }

    /// Where the data folder lives on this machine (local disk by default).
    public string SharedFolder { get; set; } = "";

    public int LeaseSeconds { get; set; } = 30;
    public int HeartbeatSeconds { get; set; } = 10;

    /// The public licence-server address — the desktop's constant.
    public string LicenceServerUrl { get; set; } = "https://licenses.vendor.example";

    /// The public word-recognition address — the desktop's constant, the same
    /// rule as LicenceServerUrl.
    public string OcrRelayUrl { get; set; } = "https://ocr.vendor.example";

    /// <summary>
    /// This is never read from or written to settings.json. Load sets it from its argument after
    /// deserializing.
    /// </summary>
    [JsonIgnore]
    public string LocalDataDirectory { get; private set; } = DefaultLocalDataDirectory;

    /// This machine's own, instance-scoped data folder (%PROGRAMDATA%) — the home
    /// of the office setting (office.json), readable before any office is open and
    /// visible to every Windows user on the machine.
    [JsonIgnore]
    public string MachineDataDirectory { get; private set; } = DefaultMachineDataDirectory;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Addresses this app once shipped as a default. A copy carrying one still holds
    // it in its own settings.json, and nothing else ever rewrites that file — so a
    // server that came down would strand every old install for good. Rewritten
    // reads are the whole fix.
    private static readonly Dictionary<string, string> MovedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["https://licenses.oldvendor.example"] = "https://licenses.vendor.example",
        ["https://ocr.oldvendor.example"] = "https://ocr.vendor.example",
    };

    internal static string MovedHost(string url)
        => MovedHosts.TryGetValue((url ?? "").Trim().TrimEnd('/'), out var host) ? host : url ?? "";

    /// The office setting, machine-wide: set once on any Windows account, readable
    /// by every account. Per-user data (licence, audit, caches, saved logins) stays
    /// under LocalDataDirectory.
    private static string OfficeFile(string machineDir) => Path.Combine(machineDir, "office.json");

    /// <param name="localDataDirectory">This user's own data folder (licence, audit trail, caches). Created on demand.</param>
    /// <param name="machineDataDirectory">The machine-scoped folder holding the office setting. Created on demand.</param>
    /// Both are injectable for tests; in normal runs they default to
    /// %LOCALAPPDATA%\Evraria\GSTGuard and %PROGRAMDATA%\Evraria\GSTGuard
    /// (overridable via GSTGUARD_DATA_DIR for tests).
    public static AppSettings Load(string? localDataDirectory = null, string? machineDataDirectory = null)
    {
        var dir = localDataDirectory ?? DefaultLocalDataDirectory;
        // With only a local folder passed, the office file sits in that same folder, so a test
        // never reaches the machine-wide default.
        var machineDir = machineDataDirectory ?? localDataDirectory ?? DefaultMachineDataDirectory;
        var path = Path.Combine(dir, "settings.json");
        AppSettings s;
        try
        {
            // A file that holds only null also gives defaults.
            s = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex)
        {
            // An unreadable file falls back to defaults rather than stopping start-up, and the
            // next Save replaces it.
            Log.Warning(ex, "settings: could not read {Path}; using defaults", path);
            s = new AppSettings();
        }
        s.LocalDataDirectory = dir;
        s.MachineDataDirectory = machineDir;
        // The rewrite is applied in memory only; settings.json keeps the old address until the
        // next Save.
        s.LicenceServerUrl = MovedHost(s.LicenceServerUrl);
        s.OcrRelayUrl = MovedHost(s.OcrRelayUrl);

        // This user's own finished setup wins. The office file only fills in for accounts that
        // never completed setup.
        if (!s.SetupDone)
        {
            try
            {
                if (File.Exists(OfficeFile(machineDir)))
                {
                    var office = JsonSerializer.Deserialize<OfficeChoice>(File.ReadAllText(OfficeFile(machineDir)), Json);
                    // A file without SetupDone set to true is ignored, which leaves SharedFolder
                    // at this user's own value.
                    if (office is { SetupDone: true })
                    {
                        s.SharedFolder = office.SharedFolder;
                        s.SetupDone = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "settings: could not read the office setting");
            }
        }
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(LocalDataDirectory);
        AtomicFile.WriteAllText(Path.Combine(LocalDataDirectory, "settings.json"),
            JsonSerializer.Serialize(this, Json));

        // Setup, once done, is done for the machine: every Windows user gets the
        // shared folder with no screen of their own. Best-effort only — it must
        // never block the user's own save, which is already on disk.
        if (!SetupDone) return;
        try
        {
            DataPaths.EnsureAllUsersFolder(MachineDataDirectory);
            AtomicFile.WriteAllText(OfficeFile(MachineDataDirectory),
                JsonSerializer.Serialize(new OfficeChoice { SharedFolder = SharedFolder, SetupDone = true }, Json));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "settings: could not save the office setting for other Windows users");
        }
    }

    public DataPaths CreatePaths() => new(LocalDataDirectory, SharedFolder, MachineDataDirectory);

    private sealed class OfficeChoice
    {
        public bool SetupDone { get; set; }
        public string SharedFolder { get; set; } = "";
    }
}
