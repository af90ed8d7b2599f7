namespace Evraria.GstGuard.Core.Audit;

/// <summary>One line of the activity log: who did what, on which PC, to which record.</summary>
public sealed record AuditEntry(DateTime AtUtc, string Actor, string Machine, string Action,
                                string Entity, string EntityId, string Details);
