using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Clients;

public sealed class ClientStoreTests
{
    private const string Valid = "27AAPFU0939F1ZV";

    // Built as Practice builds it.
    private static ClientStore Store(string dir, IClientSlots? slots = null)
    {
        var settings = AppSettings.Load(dir);
        var paths = settings.CreatePaths();
        var locks = new LeaseLock(paths, MachineIdentity.Load(paths), Logger.None, settings.LeaseSeconds, settings.HeartbeatSeconds);
        return new ClientStore(paths, locks, slots ?? new UnlimitedClientSlots());
    }

    private sealed class NoSlots : IClientSlots
    {
        public int? Limit => 0;
        public SlotResult TryClaim(string gstin, string clientName) => SlotResult.Refused("No client slot is left.");
    }

    [Fact]
    public void Add_edit_archive_and_find_a_client()
    {
        var dir = Support.TempDir();
        var store = Store(dir);
        Assert.True(store.Add(new ClientProfile { Gstin = " 27aapfu0939f1zv ", LegalName = "Acme Traders" }, "me").Ok);
        var c = store.Find(Valid)!;
        Assert.Equal("Maharashtra", c.StateName);

        var edit = c.Clone();
        edit.TradeName = "Acme";
        edit.Contacts = [new ClientContact("Ravi", "Accounts", "ravi@acme.in", "", true, false)];
        Assert.True(store.Update(edit, "me").Ok);
        Assert.Equal("ravi@acme.in", store.Find(Valid)!.EffectiveContacts.Single().Email);

        // Another PC sees the change on its next reload, once.
        var other = Store(dir);
        Assert.Equal("Acme", other.All.Single().TradeName);
        var changed = 0;
        other.Changed += (_, _) => changed++;
        Assert.True(store.SetArchived(Valid, true, "me").Ok);
        other.Reload();
        other.Reload();
        Assert.Equal(1, changed);
        Assert.Empty(other.Active);
        Assert.True(other.Find(Valid)!.Archived);

        Assert.Equal(ClientSaveOutcome.NotFound, store.SetArchived("29ABCDE1234F1ZW", true, "me").Outcome);
    }

    [Fact]
    public void Add_refuses_wrong_gstins_duplicates_and_a_refused_slot()
    {
        var dir = Support.TempDir();
        var store = Store(dir);
        var badCheck = store.Add(new ClientProfile { Gstin = "27AAPFU0939F1ZW", LegalName = "A" }, "me");
        Assert.Equal(ClientSaveOutcome.Invalid, badCheck.Outcome);
        Assert.Contains("check character", badCheck.Message);
        var badState = store.Add(new ClientProfile { Gstin = "40ABCDE1234F1ZC", LegalName = "A" }, "me");
        Assert.Equal(ClientSaveOutcome.Invalid, badState.Outcome);
        Assert.Contains("state code", badState.Message);

        Assert.True(store.Add(new ClientProfile { Gstin = Valid, LegalName = "A" }, "me").Ok);
        Assert.Equal(ClientSaveOutcome.Invalid, store.Add(new ClientProfile { Gstin = Valid, LegalName = "B" }, "me").Outcome);

        var refused = Store(dir, new NoSlots()).Add(new ClientProfile { Gstin = "29ABCDE1234F1ZW", LegalName = "C" }, "me");
        Assert.Equal(ClientSaveOutcome.SlotRefused, refused.Outcome);
        Assert.Equal("No client slot is left.", refused.Message);
        store.Reload();
        Assert.Single(store.All);

        // A damaged register is reported, not read as empty.
        File.WriteAllText(AppSettings.Load(dir).CreatePaths().ClientsFile, "[{");
        Assert.Throws<InvalidDataException>(() => store.Reload());
    }

    [Fact]
    public void Moving_to_a_share_merges_the_clients_and_keeps_the_shares_records()
    {
        string fromDir = Support.TempDir(), toDir = Support.TempDir();
        var from = Store(fromDir);
        var to = Store(toDir);
        from.Add(new ClientProfile { Gstin = Valid, LegalName = "Old name" }, "me");
        from.Add(new ClientProfile { Gstin = "29ABCDE1234F1ZW", LegalName = "B" }, "me");
        to.Add(new ClientProfile { Gstin = Valid, LegalName = "Share name" }, "me");

        SharedFolder.CopyData(AppSettings.Load(fromDir).CreatePaths(), AppSettings.Load(toDir).CreatePaths());
        to.Reload();
        Assert.Equal("Share name", to.Find(Valid)!.LegalName);
        Assert.Equal("B", to.Find("29ABCDE1234F1ZW")!.LegalName);
    }
}
