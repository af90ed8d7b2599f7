namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// One notice or order from the portal's list, as NoticeEndpoints reads it and NoticeFetcher files it.
/// </summary>
public sealed class PortalItem
{
    /// <summary>The portal's own id for the item: the key for duplicates, links and retries.</summary>
    public string PortalRef { get; set; } = "";

    /// <summary>The form as the portal names it, before it is matched to a known notice type.</summary>
    public string FormRaw { get; set; } = "";

    public string ReferenceNo { get; set; } = "";
    public DateOnly? IssueDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public string Description { get; set; } = "";
    public decimal? Amount { get; set; }

    /// <summary>"notice" or "order".</summary>
    public string Kind { get; set; } = "notice";

    /// <summary>An approval with nothing left to act on: recorded closed.</summary>
    public bool Informational { get; set; }

    /// <summary>The portal offers a PDF for the item.</summary>
    public bool HasFile { get; set; }

    /// <summary>The known notice type code the raw form was matched to.</summary>
    public string FormType { get; set; } = "";

    /// <summary>Things staff should know that the import could not do itself.</summary>
    public List<string> Notes { get; set; } = new();

    /// <summary>The return period the item is about, where the portal says ("MMyyyy").</summary>
    public string TaxPeriod { get; set; } = "";
}
