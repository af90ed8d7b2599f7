using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Evraria.GstGuard.App.Forms;
using Form = System.Windows.Forms.Form;

namespace Evraria.GstGuard.Tests.Help;

public sealed class HelpPagesTests
{
    private static readonly Assembly App = typeof(HelpForm).Assembly;

    /// <summary>The page HelpForm itself reads for a topic, or null.</summary>
    private static string? Guide(string topic) => (string?)typeof(HelpForm)
        .GetMethod("ReadGuide", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [topic]);

    [Fact]
    public void Every_help_target_and_app_link_opens_a_page_with_its_anchor()
    {
        // The keys MainForm adds pages under, and every entry of the sidebar.
        var keys = new List<string> { "dash", "notices", "review", "requests", "portal", "mailbox", "risks",
            "returns", "register", "recon", "clients", "audit", "office" };
        foreach (var entry in (Array)typeof(MainForm).GetField("NavMenu", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            keys.Add((string)entry.GetType().GetField("Item2")!.GetValue(entry)!);
        var targets = keys.Select(HelpForm.TopicForPage).ToList();

        // Every window of the program; TopicForDialog reads only the type, so none is constructed.
        foreach (var type in App.GetTypes().Where(t => typeof(Form).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var form = (Form)FormatterServices.GetUninitializedObject(type);
            GC.SuppressFinalize(form);
            targets.Add(HelpForm.TopicForDialog(form));
        }
        Assert.Contains("office-setup#users", targets);

        var pages = App.GetManifestResourceNames().Where(n => n.StartsWith("Help.") && n.EndsWith(".html"))
            .Select(n => n.Substring(5, n.Length - 10)).ToList();
        var links = pages.SelectMany(p => Regex.Matches(Guide(p)!, "href=\"app:([^\"]+)\"").Cast<Match>()
            .Select(m => (From: p, Target: m.Groups[1].Value))).ToList();
        Assert.NotEmpty(links);

        foreach (var (from, target) in targets.Select(t => ("TopicFor", t)).Concat(links).Distinct())
        {
            var hash = target.IndexOf('#');
            var topic = hash < 0 ? target : target.Substring(0, hash);
            var page = Guide(topic);
            Assert.True(page is not null, $"{from} → {target}: no page Help.{topic}.html");
            if (hash >= 0)
                Assert.True(page!.Contains($"id=\"{target.Substring(hash + 1)}\""), $"{from} → {target}: no such id");
        }
    }
}
