/*
 * Checks that one month of audit entries written by two machines is read back as a single
 * newest-first list. A truncated line is skipped, and entries can be filtered to one entity.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Office;

public sealed class AuditTrailTests
{
    [Fact]
    public void A_month_is_read_from_every_pc_newest_first_past_a_damaged_line()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var (paths, pc1) = (p.Paths, p.Audit);
        // A second AuditLog under another identity writes its own file, pc2.jsonl, under the
        // month's folder.
        var pc2 = new AuditLog(paths, new LockIdentity("pc2", "PC2", "ravi"), Logger.None);
        pc1.Write("asha", "notice.create", "notice", "N-1");
        pc2.Write("ravi", "risk.dismiss", "risk", "R-1", "false alarm");
        pc1.Write("asha", "notice.edit", "notice", "N-1");
        var now = DateTime.UtcNow;
        // Appends a JSON object cut off mid-way to the second machine's file for the current
        // month.
        File.AppendAllText(Path.Combine(paths.AuditDir, now.ToString("yyyy-MM"), "pc2.jsonl"), "{\"AtUtc\":\n");

        var month = pc1.ReadMonth(now.Year, now.Month);
        Assert.Equal(["notice.edit", "risk.dismiss", "notice.create"], month.Select(e => e.Action));
        Assert.Equal("PC2", month[1].Machine);
        // Reading from the second machine still returns the first machine's entries for N-1, so
        // ForEntity reads every machine's files.
        Assert.Equal(["notice.edit", "notice.create"], pc2.ForEntity("N-1", 1).Select(e => e.Action));
    }
}
