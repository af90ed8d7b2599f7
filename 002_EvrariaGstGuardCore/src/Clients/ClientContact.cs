namespace Evraria.GstGuard.Core.Clients;

/// <summary>
/// One person at the client. ReceivesRequests gets document requests and reminders;
/// ReceivesEscalation gets the firmer WhatsApp near the due date (usually the director).
/// </summary>
public sealed record ClientContact(string Name, string Role, string Email, string Phone,
                                   bool ReceivesRequests, bool ReceivesEscalation);
