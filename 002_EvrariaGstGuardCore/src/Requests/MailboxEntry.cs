/*
 * Holds one immutable mailbox entry: its time, sender, subject, result and detail.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Serilog;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// Record equality compares all five fields by value.
/// </summary>
public sealed record MailboxEntry(DateTime AtUtc, string From, string Subject, string Result, string Detail);
