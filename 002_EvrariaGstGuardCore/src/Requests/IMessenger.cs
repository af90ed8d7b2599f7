/*
 * Defines the contract for sending email and WhatsApp messages, with a readiness flag per channel
 * that callers can check before sending.
 */
using Evraria.GstGuard.Core.Storage;
using Serilog;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Evraria.GstGuard.Core.Requests;

public interface IMessenger
{
    bool EmailReady { get; }
    bool WhatsAppReady { get; }
    Task<string> SendEmailAsync(string to, string subject, string text, CancellationToken ct = default);
    Task<string> SendWhatsAppAsync(string to, string text, CancellationToken ct = default);
}
