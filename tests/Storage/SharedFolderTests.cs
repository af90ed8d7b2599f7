/*
 * Tests the shared data folder. A first-run choice saved through a common machine folder is seen
 * by settings loaded from another per-user folder. SharedFolder.Check refuses unreachable folders
 * and folders inside local data, and creates a GSTGuard folder in an accepted one. A practice
 * whose share has gone fails its start-up check and refuses a notice save. CopyData carries data
 * files but leaves locks and temporary files behind, and it keeps newer files on the target.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Storage;

public sealed class SharedFolderTests
{
    [Fact]
    public void The_first_run_choice_holds_for_every_windows_account_of_the_pc()
    {
        string machine = Support.TempDir(), share = Support.TempDir();
        // Each load gets its own first folder but the same machine folder, so the second load can
        // only learn the choice through the machine folder.
        var first = AppSettings.Load(Support.TempDir(), machine);
        Assert.False(first.SetupDone);
        first.SharedFolder = share;
        first.SetupDone = true;
        first.Save();

        var other = AppSettings.Load(Support.TempDir(), machine);
        Assert.True(other.SetupDone);
        // The data root is a GSTGuard folder inside the share, not the share itself.
        Assert.Equal(Path.Combine(share, "GSTGuard"), other.CreatePaths().Root);
    }

    [Fact]
    public void A_folder_that_cannot_be_reached_is_refused_and_stores_on_it_say_so()
    {
        var settings = AppSettings.Load(Support.TempDir());
        var gone = Path.Combine(Support.TempDir(), "unplugged");
        Assert.Equal($"{gone} can't be reached from this PC.", SharedFolder.Check(gone, settings.LocalDataDirectory));
        Assert.StartsWith("That folder is inside this PC's own data folder.",
            SharedFolder.Check(Directory.CreateDirectory(Path.Combine(settings.LocalDataDirectory, "share")).FullName, settings.LocalDataDirectory));
        var share = Support.TempDir();
        // A null result means the folder is usable. Check also creates GSTGuard in it as its only
        // entry.
        Assert.Null(SharedFolder.Check(share, settings.LocalDataDirectory));
        Assert.Equal(["GSTGuard"], Directory.GetFileSystemEntries(share).Select(Path.GetFileName));

        // A share chosen earlier and gone since: the start-up check fails and a save is refused.
        settings.SharedFolder = gone;
        using var p = new Practice(settings, Logger.None);
        // EnsureRoot returns false because the share path does not exist.
        Assert.False(p.Paths.EnsureRoot());
        // The failure comes back as an outcome value, not an exception.
        var saved = p.Notices.Create(new Notice { Gstin = "29ABCDE1234F1ZW", FormType = "ASMT-10" }, "asha");
        Assert.Equal(NoticeSaveOutcome.ShareUnavailable, saved.Outcome);
    }

    [Fact]
    public void CopyData_carries_the_data_but_not_locks_or_temp_files_and_keeps_newer_copies()
    {
        var local = AppSettings.Load(Support.TempDir());
        var from = local.CreatePaths();
        var to = new DataPaths(local.LocalDataDirectory, Support.TempDir(), local.MachineDataDirectory);
        void Put(DataPaths p, string rel, string text) { var f = Path.Combine(p.Root, rel); Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, text); }
        Put(from, "clients/29ABCDE1234F1ZW/notices/n1/notice.json", "{}");
        Put(from, "common/practice.json", "old");
        Put(from, "common/locks/users.lock", "{}");
        Put(from, "clients/29ABCDE1234F1ZW/risks.json.PC1.tmp", "");
        Put(to, "common/practice.json", "newer on the share");
        // Backdating the source practice.json by an hour makes the target's copy newer, so
        // CopyData leaves it alone.
        File.SetLastWriteTimeUtc(Path.Combine(from.Root, "common", "practice.json"), DateTime.UtcNow.AddHours(-1));

        // The count is the number of files copied. Of the four source files only notice.json is
        // carried; the lock, the .tmp file and the older practice.json are left out.
        Assert.Equal(1, SharedFolder.CopyData(from, to));
        Assert.True(File.Exists(Path.Combine(to.Root, "clients", "29ABCDE1234F1ZW", "notices", "n1", "notice.json")));
        Assert.False(Directory.Exists(to.LocksDir));
        Assert.Empty(Directory.GetFiles(to.Root, "*.tmp", SearchOption.AllDirectories));
        Assert.Equal("newer on the share", File.ReadAllText(Path.Combine(to.Common, "practice.json")));
        // A second run copies nothing, because the target already has notice.json.
        Assert.Equal(0, SharedFolder.CopyData(from, to));
    }
}
