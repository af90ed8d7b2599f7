namespace Evraria.GstGuard.Core.Licensing;

/// <summary>What a licence check found.</summary>
public enum LicenceStatus
{
    /// <summary>
    /// NoLicence is 0, the default of an unset LicenceStatus. New members go at the end so stored
    /// numbers keep their meaning.
    /// </summary>
    NoLicence,      // no licence file where it is looked for
    BadSignature,   // a file sits there but its signature doesn't check out - edited, or made with
                    // another key
    OtherPc,        // signed and genuine, but it was issued for a different machine
    Ended,          // genuine, but the paid period is over
    Valid,          // genuine, this machine, in date - full use for the licence's plan
    WrongProduct,   // signed with the right key but for another product - checked anyway because
                    // accepting it would be the bug
    Damaged,        // a file sits there but it cannot be read as a licence
}
