/*
 * Starts the desktop app: one instance per session through a named mutex, daily rolling file logs
 * and UI exception handlers, then a fixed sequence before the main window appears. The sequence is
 * first-run folder setup, a one-time copy of earlier per-user data, a retry loop until the data
 * root is reachable, licence validation or activation, taking a seat lease, and loading client
 * slots from the server. A step the user cancels returns from Main without opening the window. The
 * seat is released after the main window closes, and the log is flushed last on every path.
 */
using System.Net.Http;
using System.Windows.Forms;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Licensing;
using Serilog;
using Timer = System.Windows.Forms.Timer;

namespace Evraria.GstGuard.App;

internal static class Program
{
    public const string ProductName = "GST Guard by Evraria";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // One GST Guard at a time on a PC.
        const string mutexName = @"Local\Evraria.GstGuard";
        // The Local\ prefix puts the mutex in the current Windows session's namespace.
        using var single = new Mutex(false, mutexName);
        bool first;
        // Waiting up to 5 seconds gives an instance that is still closing time to let go before
        // this one gives up.
        try { first = single.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { first = true; }
        if (!first)
        {
            MessageBox.Show("GST Guard is already open on this PC.", ProductName,
                                   MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var settings = AppSettings.Load();
        // Logs go under the local data directory, not the shared folder, so each PC keeps its own.
        var logDir = System.IO.Path.Combine(settings.LocalDataDirectory, "logs");
        Directory.CreateDirectory(logDir);
        Log.Logger = new LoggerConfiguration()
                   .MinimumLevel.Information()
                   .WriteTo.File(System.IO.Path.Combine(logDir, "gstguard-.log"),
                                 rollingInterval: Serilog.RollingInterval.Day,
                                 fileSizeLimitBytes: 1024L * 1024 * 1024,
                                 retainedFileCountLimit: 30,
                                 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                   .CreateLogger();
        Log.Information("=== GST Guard {Version} starting on {Machine} ===",
                        typeof(Program).Assembly.GetName().Version, Environment.MachineName);

        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process; the handler logs them and lets the user carry on.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "Unhandled UI exception");
            MessageBox.Show("Something went wrong on this screen:\n\n" + e.Exception.Message +
                                              "\n\nThe details are in the log (Office setup > Open log folder). You can carry on.",
                                          ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // Exceptions on other threads still end the process; flushing here gets the fatal entry
        // onto disk first.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
            Log.CloseAndFlush();
        };

        try
        {
            // 1. First run: ask where the data goes and save the chosen paths.
            if (!settings.SetupDone)
            {
                using var dlg = new Forms.DataFolderDialog(settings, firstRun: true);
                // Cancelling the first-run dialog closes the app before any paths or logs of data
                // are created.
                if (dlg.ShowDialog() != DialogResult.OK) return;
            }

            // Example: with a local root that does not exist yet and an existing legacy folder at
            // a different path, all conditions hold; EnsureRoot is tested last so the root is
            // created only when a copy follows, and afterwards the root exists, so the copy does
            // not run again.
            var paths = settings.CreatePaths();

            // One-time move: copy anything found in the earlier per-user location into the new folder.
            if (!paths.IsShared && !Directory.Exists(paths.Root)
                && Directory.Exists(paths.LegacyLocalRoot)
                && !string.Equals(paths.Root, paths.LegacyLocalRoot, StringComparison.OrdinalIgnoreCase)
                && paths.EnsureRoot())
            {
                // A failed copy is only logged, and startup carries on with whatever the new
                // folder holds.
                try
                {
                    int moved = Core.Storage.SharedFolder.CopyData(
                        new Core.Storage.DataPaths(paths.LocalDataDirectory, ""), paths);
                    Log.Information("data: moved {Count} files from {From} to the all-users folder {To}",
                                    moved, paths.LegacyLocalRoot, paths.Root);
                }
                catch (Exception ex) { Log.Warning(ex, "data: could not copy the earlier data to {To}", paths.Root); }
            }

            // 2. The shared data folder must be reachable.
            while (!settings.CreatePaths().EnsureRoot())
            {
                // Paths are rebuilt on every pass; only Retry loops again, and any other answer
                // closes the app.
                if (MessageBox.Show("The shared data folder " + settings.SharedFolder + " can't be reached from this PC.\n\n" +
                                                      "Check that the PC sharing it is on and connected, then choose Retry. " +
                                                      "Choose Cancel to close GST Guard.",
                                                  ProductName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                    return;
            }

            // 3. Licence and seat.
            Licence? licence = null;
            IClientSlots? clientSlots = null;
            SeatLease? seat = null;
            // SkipLicensing returns false, so this block always runs and sets licence, seat and
            // clientSlots unless the user gives up.
            if (!SkipLicensing())
            {
            var client = new LicensingClient(settings.LicenceServerUrl);
            licence = EnsureLicence(settings, client);
            if (licence == null) return;                       // no licence, GST Guard does not open

            seat = TakeSeat(client, licence, settings);
            if (seat == null) return;                          // no free seat, GST Guard does not open

            // Refreshed once here, before the practice is constructed with these slots.
            var slots = new ServerClientSlots(client, licence, settings.LocalDataDirectory);
            slots.Refresh();
            clientSlots = slots;
            }

            // 4. Open the practice and run until closed.
            try
            {
                using var practice = new Practice(settings, Log.Logger, clientSlots, licence);
                practice.Jobs.Start();

                // Reconcile runs on a pool thread with each active client's GSTIN and legal name,
                // so the window opens without waiting; a failure is only logged.
                if (clientSlots is ServerClientSlots server)
                    Task.Run(() =>
                    {
                        try
                        {
                            server.Reconcile(practice.Clients.Active.Select(c => (c.Gstin, c.LegalName)));
                        }
                        catch (Exception ex) { Log.Warning(ex, "client slot check failed"); }
                    });

                // Blocks until the main form closes; then the practice is disposed and the finally
                // releases the seat.
                Application.Run(new Forms.MainForm(practice));
            }
            finally
            {
                seat?.Dispose();
            }
        }
        finally
        {
            Log.Information("=== GST Guard closed ===");
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Returns false, so licensing is never skipped.
    /// </summary>
    private static bool SkipLicensing() => false;

    /// <summary>Use the saved licence, or ask for one. Returns null if the user gave up.</summary>
    private static Licence? EnsureLicence(AppSettings settings, LicensingClient client)
    {
        // The same store and fingerprint go to the dialog, so an activated licence is checked and
        // saved the same way as here.
        var store = new LicenceStore(settings.LocalDataDirectory);
        var fingerprint = MachineFingerprint.Compute();
        var saved = store.Load();
        // When nothing is saved, the status becomes NoLicence and the dialog shows no reason text.
        var status = saved?.Check(fingerprint, DateOnly.FromDateTime(DateTime.Today),
                         "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzQbfi3lGQUfH/GZBdHIRI247PbVlqYvjbN/8X64G3w3rLtvMHgYxJ0nZo9YwOYmLEGc7M+wqIvF500vKzRdVNG/o4agGtWLXFAs5hXQ8AWAAfZdNcFEhyVijdW6nSqO/izMKrDTDn7yzZzB4viUWRzR7BtRts1CdagU4tqU7Fa0m1OqY9nFho+UhiA4hXoQDrQWxy8srxjyOAR7YEEnaw1Wym0JTN0Oe03vt+cMgla9bAba6majBVhjZmf9eJpwgfh8Itf13VAqQv5LPEznY+fjVeKEbavnDQFp96/YDaFoVdcrzZmUlYKw5Z9Wr6HvVHN+TSyMyCAkctemrbZpt0wIDAQAB")
                     ?? LicenceStatus.NoLicence;
        // Any other status opens the activation dialog, for example Ended shows the end date as
        // dd-MM-yyyy.
        if (status == LicenceStatus.Valid) return saved;

        Log.Information("licence needs activation: {Status}", status);
        // saved is non-null in the Ended case, because that status only comes from saved.Check; a
        // null saved licence gives NoLicence.
        var reason = status switch
        {
            LicenceStatus.Ended => $"The licence on this PC ended on {saved!.EndsOn:dd-MM-yyyy}. Enter a new voucher to continue.",
            LicenceStatus.OtherPc => "The licence saved here belongs to another PC or Windows user. Activate GST Guard for this one.",
            LicenceStatus.NoLicence => null,
            _ => "The licence saved on this PC can't be used. Activate GST Guard again.",
        };

        using var dlg = new Forms.ActivationDialog(client, store, fingerprint,
            reason, saved);
        // Null when the dialog was closed without a verified licence, which makes Main return.
        return dlg.ShowDialog() == DialogResult.OK ? dlg.Licence : null;
    }

    /// <summary>Phone home and hold a seat. Null if none was free (or the licence server refused).</summary>
    private static SeatLease? TakeSeat(LicensingClient client, Licence licence, AppSettings settings)
    {
        // The lease shares the licensing client and licence with the slots set up after it.
        var lease = new SeatLease(client, licence, Log.Logger);
        SeatResult result;
        while (true)
        {
            // Unreachable is accepted like Granted, so the app still opens when the server can't
            // be contacted; renewal every 3 minutes starts either way.
            result = lease.Acquire();
                    switch (result.Outcome)
                    {
                        case SeatOutcome.Granted:
                        case SeatOutcome.Unreachable:
                            if (result.Outcome == SeatOutcome.Unreachable)
                                Log.Warning("seat not confirmed: {Message}", result.Message);
                            lease.StartRenewing(TimeSpan.FromMinutes(3));
                            return lease;

                case SeatOutcome.Full:
                    if (MessageBox.Show(result.Message!, ProductName, MessageBoxButtons.RetryCancel,
                                        MessageBoxIcon.Information) != DialogResult.Retry)
                        return null;
                    // Retry calls Acquire again on the same lease; Cancel closes the app.
                    continue;   // a seat may free up any moment

                default:
                    // Every other outcome refuses the seat; for the error codes TOKEN_NOT_FOUND
                    // and LICENCE_ENDED the saved licence is also deleted, so the next start asks
                    // for a new voucher instead of failing the same way.
                    MessageBox.Show((result.Message ?? "The licence server refused this PC.") + "\n\nPlease contact Evraria.",
                                    ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // A licence the server no longer knows must not keep coming back.
                    if (result.ErrorCode is "TOKEN_NOT_FOUND" or "LICENCE_ENDED")
                        new LicenceStore(settings.LocalDataDirectory).Delete();
                    return null;
            }
        }
    }
}
