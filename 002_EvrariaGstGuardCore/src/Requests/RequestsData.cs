namespace Evraria.GstGuard.Core.Requests;

/// <summary>One thing asked of the client: a document, or an approval that a
/// document can't show.</summary>
public sealed class RequestItem
{
    /// <summary>
    /// 1 based position in the request. It is assigned at creation from the order of the items
    /// passed in.
    /// </summary>
    public int Seq { get; set; }

    /// <summary>The notice issue this asks about, 1 based. Empty when the ask
    /// is about the case overall.</summary>
    public int? IssueSeq { get; set; }

    /// <summary>When this particular ask is needed by. Never later than the
    /// request's due date.</summary>
    public DateOnly? DueDate { get; set; }

    /// <summary>Amount in dispute for this ask, rupees. Empty when not
    /// applicable.</summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// This is "document" or "approval". An approval with no Why gets a default reason when the
    /// request is created.
    /// </summary>
    public string Kind { get; set; } = "document";
    /// <summary>What is being asked, in the client's words.</summary>
    public string Label { get; set; } = "";
    /// <summary>Why it is needed, one short sentence for the client.</summary>
    public string Why { get; set; } = "";
    /// <summary>pending | received | waived | rejected</summary>
    public string Status { get; set; } = "pending";
    public string ClientNote { get; set; } = "";
    /// <summary>Stored filenames, placed into this GSTIN's notice folder.</summary>
    public List<string> Files { get; set; } = new();
    public string ReviewNote { get; set; } = "";
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// A rejected item is still outstanding, so it counts as pending. Waived items count as neither
    /// pending nor received.
    /// </summary>
    public bool IsPending => Status == "pending" || Status == "rejected";
}

/// <summary>One planned or sent nudge. The plan is stored so reminders survive
/// a restart and so staff can see, skip, or send earlier than the plan.</summary>
public sealed class Reminder
{
    public string Id { get; set; } = "";
    /// <summary>Ladder step name; body is composed at send time so wording and
    /// counts are current.</summary>
    public string Step { get; set; } = "";
    public string Channel { get; set; } = "";
    /// <summary>
    /// 1 gives the first ask's wording, 2 a reminder, and 3 or more the urgent wording that states
    /// what is at stake.
    /// </summary>
    public int Tone { get; set; } = 1;
    public string Status { get; set; } = "scheduled"; // scheduled | sent | failed | skipped | done
    /// <summary>
    /// Escalation steps are planned for 10:00 local time and stored here in UTC.
    /// </summary>
    public DateTime ScheduledForUtc { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public string Recipient { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>Composed body; re-derived from counts at send time.</summary>
    public string Body { get; set; } = "";
    public string Result { get; set; } = "";
    /// <summary>Who marked a manual step done, and when.</summary>
    public string DoneBy { get; set; } = "";
}

/// <summary>A document request for one notice. Requests live inside that
/// notice's folder, so they inherit the folder's single writer rule.</summary>
public sealed class ClientRequest
{
    public string Id { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string NoticeId { get; set; } = "";
    /// <summary>The notice's reply due date.</summary>
    public DateOnly DueDate { get; set; }
    /// <summary>open | closed</summary>
    public string Status { get; set; } = "open";
    public string Message { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public List<RequestItem> Items { get; set; } = new();
    public List<Reminder> Reminders { get; set; } = new();
    public List<InboxFile> Inbox { get; set; } = new();

    public int Total => Items.Count;
    /// <summary>
    /// Pending plus Received can be less than Total, because waived items count in neither.
    /// </summary>
    public int Pending => Items.Count(i => i.IsPending);
    public int Received => Items.Count(i => i.Status == "received");
}
