namespace Evraria.GstGuard.Core.Requests;

/// <summary>One document a client has dropped on their upload link — held until someone accepts or removes it.</summary>
public sealed class InboxFile
{
    public string StoredName { get; set; } = ""; // unique on disk; the client never sees it
    /// <summary>
    /// The client's own file name, for display. The file on disk is kept under StoredName.
    /// </summary>
    public string OriginalName { get; set; } = "";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime ReceivedAtUtc { get; set; }
    /// <summary>Set once a person has put it in as evidence or brushed it aside — so only new ones keep the "Reply received" flag.</summary>
    public bool Reviewed { get; set; }
}
