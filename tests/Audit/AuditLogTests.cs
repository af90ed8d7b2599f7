using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Audit;

public sealed class AuditLogTests
{
    [Fact]
    public void An_entry_is_read_back_for_its_month()
    {
        var paths = new DataPaths(Support.TempDir(), "");
        var log = new AuditLog(paths, new LockIdentity("id-1", "PC-1", "ravi"), Logger.None);
        log.Write("Ravi", "client.add", "client", "27AAPFU0939F1ZV", "Acme Traders");

        var now = DateTime.UtcNow;
        var e = Assert.Single(log.ReadMonth(now.Year, now.Month));
        Assert.Equal(("Ravi", "PC-1", "client.add", "client", "27AAPFU0939F1ZV", "Acme Traders"),
                     (e.Actor, e.Machine, e.Action, e.Entity, e.EntityId, e.Details));
        Assert.Empty(log.ReadMonth(now.AddMonths(-1).Year, now.AddMonths(-1).Month));
    }
}
