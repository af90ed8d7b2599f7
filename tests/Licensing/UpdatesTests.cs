using System.Reflection;
using System.Windows.Forms;
using Evraria.GstGuard.App.Forms;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Tests.App;

namespace Evraria.GstGuard.Tests.Licensing;

public sealed class UpdatesTests
{
    [Fact]
    public void IsNewer_compares_versions_part_by_part()
    {
        Assert.True(Updates.IsNewer("1.10.0", "1.9.2"));
        Assert.False(Updates.IsNewer("1.9.2", "1.10.0"));
        // A missing trailing part counts as equal, so 1.2 is not newer than 1.2.0.
        Assert.False(Updates.IsNewer("1.2", "1.2.0"));
        // A version that does not parse is never newer.
        Assert.False(Updates.IsNewer("soon", "1.0.0"));
    }

    [Fact]
    public async Task Download_keeps_only_the_installer_the_feed_announced()
    {
        Support.StartStubs();
        var updates = new Updates(Support.Vendor);
        var latest = await updates.LatestAsync();
        Assert.True(Updates.IsNewer(latest.Version, Updates.Current));

        var path = await updates.DownloadAsync(latest, new Progress<double>(), CancellationToken.None);
        Assert.Equal(latest.SizeBytes, new FileInfo(path).Length);

        // Sixty-four zeros replace the announced hash, so the download must throw and leave no
        // file at the earlier path.
        var tampered = latest with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => updates.DownloadAsync(tampered, new Progress<double>(), CancellationToken.None));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Closing_the_update_dialog_during_the_download_stops_it()
    {
        Support.StartStubs();
        string? status = null;
        var ui = new Thread(() =>
        {
            try
            {
                var updates = new Updates(Support.Vendor);
                using var d = new UpdateDialog(updates, updates.LatestAsync().GetAwaiter().GetResult());
                d.Show();
                // Closed with the window's own button while the installer downloads: nothing is started.
                MainFormTests.Queued.Run(d, "InstallAsync", d.Close);
                // _status is private, so reflection reads its text after the close.
                status = ((Label)typeof(UpdateDialog).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!).Text;
            }
            catch (Exception ex) { status = ex.ToString(); }
        });
        // Windows Forms needs a single-threaded apartment. Any exception is stored in status, so
        // the assert shows it.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        Assert.Equal("Downloading…", status);
    }
}
