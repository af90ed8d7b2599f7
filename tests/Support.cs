using System.Diagnostics;

namespace Evraria.GstGuard.Tests;

/// <summary>Temporary data folders, and the stand-ins in stubs/, started once for the whole run.</summary>
internal static class Support
{
    public const string Vendor = "http://127.0.0.1:47101";
    public const string OcrRelay = "http://127.0.0.1:47102";
    public const string Portal = "http://127.0.0.1:47103";
    public const string WhatsApp = "http://127.0.0.1:47104";
    public const int SmtpPort = 47125;
    public const int ImapPort = 47143;

    /// <summary>The repository's top folder, found from the test assembly's folder.</summary>
    public static readonly string Root = FindRoot();

    /// <summary>Where the stand-ins keep what they receive (mail, messages) for this run.</summary>
    public static readonly string StubsState = TempDir();

    private static readonly Lazy<bool> Started = new(() =>
    {
        Script("start");
        // xunit runs the tests in their own AppDomain, which is unloaded before the process ends.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => Script("stop");
        return true;
    });

    /// <summary>Starts every stand-in on 127.0.0.1 the first time a test asks; they stop when the run ends.</summary>
    public static void StartStubs() => _ = Started.Value;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gstguard-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void Script(string verb)
    {
        var psi = new ProcessStartInfo("bash", $"\"{Path.Combine(Root, "stubs", "stubs.sh")}\" {verb}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["GSTGUARD_STUBS_DIR"] = StubsState;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"stubs.sh {verb} failed: {output}");
    }

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "stubs.sh"))) return dir.FullName;
        throw new DirectoryNotFoundException("stubs/stubs.sh not found above " + AppContext.BaseDirectory);
    }
}
