/*
 * Runs a single reusable help window that shows guide pages stored as embedded HTML resources,
 * with a contents tree on the left and a WebBrowser viewer on the right. Open creates or raises
 * the window and calls LoadTopic, which is also reached from tree selection and from app: links
 * caught in OnNavigating. LoadTopic splits off any #anchor, reads and wraps the page, and passes
 * it to SetHtml. SetHtml parks the HTML in _pendingHtml while the viewer is busy, and
 * OnDocumentCompleted later swaps it in and then scrolls to the parked anchor.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Win32;


namespace Evraria.GstGuard.App.Forms;

/// <summary>
/// The application's help centre. One non-modal window, created on first use and then reused.
///
/// The guide pages are embedded resources (one HTML file per topic, "Help.{topic}.html").
/// The tree on the left is the table of contents; the viewer renders whichever page is
/// selected. Pages link to one another with app:{topic} URLs, which the viewer intercepts
/// and routes back into LoadTopic, and every page can reach the contents via app:index.
/// </summary>
internal sealed class HelpForm : Form
{
    /// <summary>
    /// Holds one node per page, plus group nodes with no Tag; selecting a group node loads nothing.
    /// </summary>
    private readonly TreeView _tree;
    private readonly WebBrowser _viewer;
    /// <summary>
    /// Set while LoadTopic selects a node itself, so the AfterSelect handler does not call
    /// LoadTopic a second time for the same page.
    /// </summary>
    private bool _suppressSelect;
    /// <summary>
    /// Fragment id taken from a spec like "returns#x". It is kept until the document that carries
    /// it finishes loading.
    /// </summary>
    private string? _pendingAnchor;
    /// <summary>
    /// HTML waiting for the viewer's current navigation to complete; only the latest value is kept.
    /// </summary>
    private string? _pendingHtml;
    /// <summary>
    /// The single live window, cleared when the window closes so the next Open builds a fresh one.
    /// </summary>
    private static HelpForm? _instance;

    /// <summary>Open the help centre (or raise the existing window) at <paramref name="topic"/>.</summary>
    public static void Open(IWin32Window? owner, string? topic = null)
    {
        // A disposed instance counts as absent, so Open never tries to show a dead form.
        if (_instance is null || _instance.IsDisposed)
        {
            _instance = new HelpForm();
            // Captures the static field rather than the local form, so closing always resets the
            // shared reference.
            _instance.FormClosed += (_, _) => _instance = null;
            if (owner is not null) _instance.Show(owner); else _instance.Show();
        }
        else
        {
            if (_instance.WindowState == FormWindowState.Minimized)
                _instance.WindowState = FormWindowState.Normal;
            _instance.Activate();
        }
        // On a first open, Show has already fired Load, which starts the blank placeholder
        // document. This call therefore finds the viewer busy, and its page goes through
        // _pendingHtml.
        _instance.LoadTopic(string.IsNullOrWhiteSpace(topic) ? "index" : topic);
    }

    /// <summary>Context-help target for a top-level program page.</summary>
    public static string TopicForPage(string page) => page switch
    {
        "dash" => "dashboard",
        "notices" => "notices",
        "review" => "reply-drafts#review-queue",
        "requests" => "client-responses",
        "mailbox" => "client-responses#inbox",
        "portal" => "gst-portal",
        "risks" => "risk-radar",
        "returns" => "returns",
        "register" => "purchase-register",
        "recon" => "purchases-vs-2b",
        "clients" => "clients",
        "audit" => "audit-trail",
        "office" => "office-setup",
        _ => "index"
    };

    /// <summary>Context-help target for an open dialog, falling back to the contents.</summary>
    public static string TopicForDialog(Form f) => f.GetType().Name switch
    {
        "NoticeWorkspace" or "NoticeDialog" => "notices",
        "DraftDialog" => "reply-drafts",
        "PortalDialog" => "gst-portal",
        "ClientDialog" => "clients",
        "UserDialog" => "office-setup#users",
        "ReturnsDialog" or "ReturnsCockpit" => "returns",
        "DataFolderDialog" => "office-setup#data-folder",
        _ => f.GetType().Name.Contains("Request") ? "client-responses" : "index"
    };

    // --- the page library ------------------------------------------------------
    // Order here is the order shown in the contents tree.
    private static readonly (string Topic, (string Id, string Label)[] Pages)[] Toc =
    {
        ("Getting set up",
            new[] { ("getting-started", "Getting started"), ("office-setup", "Office setup"), ("clients", "Client GSTIN vault") }),
        ("Notices",
            new[] { ("dashboard", "Dashboard"), ("gst-portal", "GST portal"), ("notices", "Notices"),
                    ("client-responses", "Client responses"), ("reply-drafts", "Reply drafts and the review queue") }),
        ("Returns & ITC",
            new[] { ("risk-radar", "Risk Radar"), ("returns", "Returns"), ("purchase-register", "Purchase register"),
                    ("purchases-vs-2b", "Purchases vs GSTR-2B") }),
        ("Records",
            new[] { ("audit-trail", "Audit trail and housekeeping"), ("shortcuts", "Keyboard shortcuts") })
    };
    /// <summary>
    /// Case-insensitive, so "Returns" and "returns" both find the same tree node when LoadTopic
    /// syncs the selection.
    /// </summary>
    private readonly Dictionary<string, TreeNode> _nodes = new(StringComparer.OrdinalIgnoreCase);

    public HelpForm()
    {
        // Runs before the WebBrowser is created so the registry setting exists before the viewer
        // first renders.
        TrySetBrowserEmulation();
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(3) gives major.minor.build, for example "1.4.0". A null version leaves the
        // suffix empty.
        Text = "GST Guard — User Guide  ·  version " + ver?.ToString(3);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1140, 860); MinimumSize = new Size(820, 560);
        Icon = Theme.AppIcon; BackColor = Color.White;

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 4, Panel1MinSize = 200
        };
        _tree = new TreeView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false,
            ShowLines = false, ShowRootLines = false, FullRowSelect = true, Indent = 16, ItemHeight = 28,
            Font = new Font("Segoe UI Semibold", 9.5f), BackColor = Theme.Paper, ForeColor = Theme.Navy
        };
        // Only nodes whose Tag is a string load a page; group headings fall through.
        _tree.AfterSelect += (_, e) =>
        {
            if (!_suppressSelect && e.Node?.Tag is string t) LoadTopic(t);
        };

        _viewer = new WebBrowser
        {
            Dock = DockStyle.Fill, AllowWebBrowserDrop = false, ScriptErrorsSuppressed = true,
            WebBrowserShortcutsEnabled = false
        };
        // Every navigation, including the page's own DocumentText loads, passes through
        // OnNavigating first.
        _viewer.Navigating += OnNavigating;
        _viewer.DocumentCompleted += OnDocumentCompleted;

        // Band over the table of contents with the mark and the product name.
        var brand = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Shell.Side };
        brand.Paint += (_, e) =>
        {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var m = Theme.Mark;
            if (m is not null)
                e.Graphics.DrawImage(m, new Rectangle(14, 10, 36, 36));
            using var name = new Font("Segoe UI Semibold", 12f);
            using var guide = new Font("Segoe UI", 8.5f);
            TextRenderer.DrawText(e.Graphics, "GST Guard", name,
                new Point(56, 8), Color.White);
            TextRenderer.DrawText(e.Graphics, "User guide", guide,
                new Point(57, 30), Theme.Teal);
        };
        split.Panel1.Controls.Add(_tree);
        // Added after the tree, so the top-docked band takes its strip first and the fill-docked
        // tree gets the remaining space.
        split.Panel1.Controls.Add(brand);
        split.Panel2.Controls.Add(_viewer);
        Controls.Add(split);

        BuildTree();

        Load += (_, _) =>
        {
            // Any exception from setting the distance is swallowed, and the splitter keeps its
            // default position.
            try { split.SplitterDistance = 250; } catch (InvalidOperationException) { }
            // Gives the viewer a first document, so later ReadyState checks in SetHtml have a
            // navigation to wait for.
            _viewer.DocumentText = "<html><body></body></html>";
        };
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildTree()
    {
        // One font object is shared by the Contents node and every page node.
        var nodeFont = new Font("Segoe UI", 9.5f);
        var top = new TreeNode("Contents") { Tag = "index", NodeFont = nodeFont };
        _nodes["index"] = top;
        _tree.Nodes.Add(top);
        foreach (var (label, pages) in Toc)
        {
            var grp = new TreeNode(label);
            foreach (var (id, name) in pages)
            {
                var n = new TreeNode(name) { Tag = id, NodeFont = nodeFont };
                _nodes[id] = n;
                grp.Nodes.Add(n);
            }
            _tree.Nodes.Add(grp);
            // Groups start expanded so every page is visible without clicking.
            grp.Expand();
        }
    }

    private void LoadTopic(string spec)
    {
        string topic = spec;
        _pendingAnchor = null;
        int hash = spec.IndexOf('#');
        // For "reply-drafts#review-queue" this gives topic "reply-drafts" and anchor
        // "review-queue". A spec with no '#' clears any earlier anchor.
        if (hash >= 0) { _pendingAnchor = spec[(hash + 1)..]; topic = spec[..hash]; }

        // Missing pages get an inline page instead of an exception. The topic is HTML-encoded
        // because it may come from a link URL.
        string body = ReadGuide(topic)
            ?? "<h1>Page not found</h1><p>The page \"" + WebUtility.HtmlEncode(topic)
               + "\" could not be loaded. Use the list on the left, or open <a href=\"app:index\">Contents</a>.</p>";
        SetHtml(Wrap(body));

        // Topics absent from the tree, such as a fallback page, leave the current selection
        // unchanged.
        if (_nodes.TryGetValue(topic, out var node) && !ReferenceEquals(_tree.SelectedNode, node))
        {
            _suppressSelect = true;
            _tree.SelectedNode = node;
            _suppressSelect = false;
        }
    }

    private void OnNavigating(object? sender, WebBrowserNavigatingEventArgs e)
    {
        string? url = e.Url?.OriginalString ?? "";
        // Setting DocumentText navigates to about:blank, so letting about: and empty URLs through
        // is what allows SetHtml's pages to load.
        if (url.Length == 0 || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return; // our own DocumentText
        // Every other navigation is cancelled, so the viewer only ever shows pages built here.
        // Schemes other than app:, http, https and mailto are dropped silently.
        e.Cancel = true;
        // "app:clients#x" becomes LoadTopic("clients#x"), so the anchor handling is the same as
        // for tree and context-help calls.
        if (url.StartsWith("app:", StringComparison.OrdinalIgnoreCase)) LoadTopic(url[4..]);
        else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // Shell execution hands web and mail links to the user's default handler; a
            // Win32Exception from the start is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Win32Exception) { }
        }
    }

    // If the viewer is still loading, hold the html until the current navigation
    // completes, then swap in the real page.
    private void SetHtml(string html)
    {
        // Writing DocumentText mid-load would race the earlier document, so the newest page waits
        // for OnDocumentCompleted.
        if (_viewer.ReadyState != WebBrowserReadyState.Complete) { _pendingHtml = html; return; }
        _viewer.DocumentText = html;
    }

    private void OnDocumentCompleted(object? sender, WebBrowserDocumentCompletedEventArgs e)
    {
        // Swapping in the pending page starts another navigation. Returning here keeps
        // _pendingAnchor for that page's own completion.
        if (_pendingHtml is not null) { var html = _pendingHtml; _pendingHtml = null; _viewer.DocumentText = html; return; }
        if (_pendingAnchor is null) return;
        // GetElementById returns null for an unknown id, so a bad anchor just leaves the page at
        // the top.
        try { _viewer.Document?.GetElementById(_pendingAnchor)?.ScrollIntoView(true); }
        catch (InvalidOperationException) { }
        // Cleared after one use so later completions do not scroll again.
        _pendingAnchor = null;
    }

    /// Reads an embedded guide page named Help.{topic}.html, or null when no such resource exists.
    private static string? ReadGuide(string key)
    {
        // The resource name is built straight from the key, with no check against the tree, so any
        // embedded Help.*.html can be shown by an app: link.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Help." + key + ".html");
        if (stream is null) return null;
        // Guide files are read as UTF-8, matching the charset meta tag that Wrap adds.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Every page gets the same stylesheet, including the note, tip and warn callout classes that
    /// guide bodies can use. The X-UA-Compatible meta pairs with the emulation value for
    /// standards-mode rendering.
    /// </summary>
    private static string Wrap(string body)
        => "<!DOCTYPE html>\n"
         + "<html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/><meta charset=\"utf-8\"/>\n"
         + "<style>\n"
         + " body{font-family:'Segoe UI',Arial,sans-serif;font-size:15px;color:#1f2933;line-height:1.55;margin:18px 28px 40px;max-width:880px;}\n"
         + " h1{color:#05152f;font-size:25px;border-bottom:3px solid #39ada4;padding-bottom:6px;margin-top:4px;}\n"
         + " h2{color:#1f5998;font-size:19px;margin-top:26px;}\n"
         + " h3{color:#05152f;font-size:15.5px;margin-top:18px;}\n"
         + " p,li{margin:6px 0;}\n"
         + " a{color:#1f5998;text-decoration:none;} a:hover{text-decoration:underline;}\n"
         + " code,kbd{background:#eef2f6;padding:1px 6px;font-family:Consolas,'Courier New',monospace;font-size:90%;border-radius:3px;}\n"
         + " kbd{border:1px solid #c8d2dd;}\n"
         + " table{border-collapse:collapse;width:100%;margin:12px 0;}\n"
         + " th,td{border:1px solid #d5dce6;padding:6px 9px;text-align:left;vertical-align:top;font-size:14px;}\n"
         + " th{background:#eef3f8;color:#05152f;}\n"
         + " ul,ol{margin:6px 0 6px 4px;padding-left:22px;}\n"
         + " .crumbs{color:#5b6474;font-size:13px;margin-top:2px;}\n"
         + " .note{background:#eef6ff;border-left:4px solid #1f5998;padding:8px 12px;margin:12px 0;}\n"
         + " .tip{background:#eaf7f5;border-left:4px solid #39ada4;padding:8px 12px;margin:12px 0;}\n"
         + " .warn{background:#fff6e6;border-left:4px solid #d47608;padding:8px 12px;margin:12px 0;}\n"
         + "</style></head><body>" + body + "</body></html>";

    /// <summary>
    /// Asks the WebBrowser control (MSHTML) to render this process's pages in IE11 edge mode
    /// by writing the per-user FEATURE_BROWSER_EMULATION value (11001) for the running executable.
    /// Best-effort: a locked-down policy or redirected profile can reject the write, and the
    /// older default rendering is the worst that happens.
    /// </summary>
    private static void TrySetBrowserEmulation()
    {
        try
        {
            // The registry value is keyed by the executable's file name only, as the
            // feature-control key expects.
            string? exe = Path.GetFileName(Environment.ProcessPath);
            // Without a process path there is no value name, so no write is attempted.
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION");
            // The value is rewritten each time a help window is constructed; only the listed
            // exception types are caught.
            key?.SetValue(exe, 11001, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }
}
