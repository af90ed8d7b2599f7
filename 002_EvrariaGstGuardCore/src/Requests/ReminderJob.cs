using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Serilog;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// Sends the reminders that are due and records what happened.
/// </summary>
/// <remarks>
/// The job is re-entrant: a step that is already <c>sent</c> / <c>manual</c> / <c>failed</c> is
/// never touched again, and <see cref="ClientRequests.Change"/> only writes a result over a step
/// that is still scheduled.
/// </remarks>
public sealed class ReminderJob(
    ClientStore clients, NoticeStore notices, ClientRequests requests,
    PracticeSettingsStore settings, PracticeUsers users,
    AuditLog? audit, ILogger log, Func<PracticeSettings, IMessenger>? messenger = null)
{
    /// <summary>
    /// Returns the number of steps whose results were stored and audited. Steps of a request whose
    /// store write failed are not counted.
    /// </summary>
    public async Task<int> TickAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        PracticeSettings s = settings.Load();
        // The settings are loaded once per tick, and one messenger serves every client in that
        // tick.
        IMessenger mx = messenger is null ? new Messenger(s, settings) : messenger(s);
        int handled = 0;

        foreach (ClientProfile client in clients.Active)
        {
            // The list is snapshotted because the loop writes back to the same store.
            foreach (ClientRequest req in requests.All([client.Gstin]).Where(r => r.Status == "open").ToList())
            {
                // This cheap check comes before the notice lookup and the re-read.
                if (!req.Reminders.Any(r => r.Status == "scheduled" && r.ScheduledForUtc <= nowUtc))
                {
                    continue;
                }

                // The notice supplies the amount and form named in the wording.
                Notice? notice = notices.Get(client.Gstin, req.NoticeId);
                // With no notice the steps stay scheduled and come up again next tick.
                if (notice is null)
                {
                    continue;
                }

                // Work on a freshly read copy of the request.
                ClientRequest? fresh = requests.ForNotice(client.Gstin, req.NoticeId).FirstOrDefault(r => r.Id == req.Id);
                if (fresh is null)
                {
                    continue;
                }
                Dictionary<string, Reminder> results = [];
                // Results are keyed by reminder id, so they can be matched against the copy read
                // inside Change.
                foreach (Reminder rem in fresh.Reminders.Where(r => r.Status == "scheduled" && r.ScheduledForUtc <= nowUtc).ToList())
                {
                    try
                    {
                        results[rem.Id] = await ProcessAsync(rem, fresh, notice, client, s, mx, nowUtc, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One bad service account must not stop the rest of the queue.
                        log.Warning(ex, "reminder {Id} failed", rem.Id);
                        // A throw from ProcessAsync that was not caught per contact lands here.
                        // One case is the partner alert email.
                        rem.Status = "failed";
                        rem.Result = ex.Message;
                        results[rem.Id] = rem;
                    }
                }

                // Writes results only over steps that are still scheduled. A step that another run
                // has already settled keeps its own result.
                List<Reminder> stored = [];
                string? error = requests.Change(client.Gstin, req.NoticeId, all =>
                {
                    ClientRequest? cur = all.FirstOrDefault(r => r.Id == req.Id);
                    if (cur is null)
                    {
                        return "gone";
                    }
                    for (int i = 0; i < cur.Reminders.Count; i++)
                    {
                        if (results.TryGetValue(cur.Reminders[i].Id, out Reminder? fixedRem)
                            && cur.Reminders[i].Status == "scheduled")
                        {
                            cur.Reminders[i] = fixedRem;
                            stored.Add(fixedRem);
                        }
                    }
                    return null;
                });
                // On an error, nothing from this request is counted or audited.
                if (error is not null)
                {
                    log.Warning("reminders for {Notice}: {Error}", req.NoticeId, error);
                    continue;
                }

                // Writes one audit entry per step whose result was stored, with an action such as
                // "reminder.sent" or "reminder.skipped".
                foreach (Reminder rem in stored)
                {
                    handled++;
                    audit?.Write("GST Guard", "reminder." + rem.Status, "notice", req.NoticeId, $"{rem.Step} · {rem.Channel} · {rem.Result}");
                }
            }
        }
        return handled;
    }

    async Task<Reminder> ProcessAsync(Reminder rem, ClientRequest req, Notice notice, ClientProfile client, PracticeSettings s, IMessenger mx, DateTime nowUtc, CancellationToken ct)
    {
        // Everything received: no point chasing. Only the initial step and a manual send still go out.
        if (req.Pending == 0 && !rem.Step.StartsWith("initial", StringComparison.Ordinal) && rem.Step != "manual_now")
        {
            rem.Status = "skipped";
            rem.Result = "all documents received";
            return rem;
        }

        IReadOnlyList<ClientContact> contacts = client.EffectiveContacts;
        // Counts earlier steps on message channels that went out or were settled. The total goes
        // into the wording.
        int sent = req.Reminders.Count(r => r.Status is "sent" or "manual" or "done"
            && r.Channel is "email" or "whatsapp" or "whatsapp_director");

        // With no firm name the wording says "Your CA". The reply mailbox is included only when
        // the mailbox is configured. The request's note for the client goes along.
        MessageContext ctxFor(string contact) => new(
            s.FirmName.Length > 0 ? s.FirmName : "Your CA",
            client.LegalName, contact, notice.FormType, notice.ReferenceNo,
            req.DueDate, DateOnly.FromDateTime(nowUtc.ToLocalTime()),
            req.Total, req.Pending,
            req.Items.Where(i => i.IsPending).Select(i => i.Label).ToList(),
            notice.AmountTotal, sent,
            s.Mailbox.Configured ? s.Mailbox.User : "", req.Message);
        // The message without a contact name; call tasks and partner alerts carry this one.
        (rem.Subject, rem.Body) = ClientRequests.Compose(ctxFor(""), rem.Channel, rem.Tone);

        // Email and WhatsApp go to every contact who receives requests; the director channel goes
        // to the contacts who receive escalations.
        string Addressee(ClientContact c) => $"{c.Name} <{(rem.Channel == "email" ? c.Email : c.Phone)}>";

        // A channel not listed here leaves the status as "scheduled", so the step comes up again
        // every tick.
        switch (rem.Channel)
        {
            case "email":
            {
                List<ClientContact> to = contacts.Where(c => c.ReceivesRequests && c.Email.Length > 0).ToList();
                // The recipient list is recorded even when the step is then skipped or left
                // manual.
                rem.Recipient = string.Join(", ", to.Select(Addressee));
                if (to.Count == 0)
                {
                    rem.Status = "skipped";
                    rem.Result = "no contact with an email receives requests";
                    break;
                }
                // When left for staff, the stored text is addressed to the first contact so it can
                // be sent as is.
                if (!mx.EmailReady)
                {
                    rem.Status = "manual";
                    rem.Result = "email not set up: send it by hand";
                    (rem.Subject, rem.Body) = ClientRequests.Compose(ctxFor(to[0].Name), rem.Channel, rem.Tone);
                    break;
                }

                List<string> outcomes = [];
                foreach (ClientContact c in to)
                {
                    // Each contact gets the message with their own name.
                    (string subject, string body) = ClientRequests.Compose(ctxFor(c.Name), rem.Channel, rem.Tone);
                    try
                    {
                        outcomes.Add(await mx.SendEmailAsync(c.Email, subject, body, ct).ConfigureAwait(false));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        outcomes.Add(c.Name + ": failed (" + Short(ex.Message) + ")");
                    }
                }
                rem.Result = string.Join(" · ", outcomes);
                // The step counts as sent if any one contact succeeded. It is "failed" only when
                // every outcome failed.
                rem.Status = outcomes.All(o => o.Contains("failed")) ? "failed" : "sent";
                break;
            }
            case "whatsapp":
            case "whatsapp_director":
            {
                // The director channel picks escalation contacts, and plain WhatsApp picks request
                // contacts. Only numbers that WaNumber accepts qualify.
                List<ClientContact> to = contacts.Where(c => (rem.Channel == "whatsapp" ? c.ReceivesRequests : c.ReceivesEscalation)
                    && Messenger.WaNumber(c.Phone) is not null).ToList();
                rem.Recipient = string.Join(", ", to.Select(Addressee));
                if (to.Count == 0)
                {
                    rem.Status = "skipped";
                    rem.Result = "no contact with a valid mobile number for this";
                    break;
                }
                if (!mx.WhatsAppReady)
                {
                    rem.Status = "manual";
                    rem.Result = "WhatsApp not set up: send it by hand";
                    (rem.Subject, rem.Body) = ClientRequests.Compose(ctxFor(to[0].Name), rem.Channel, rem.Tone);
                    break;
                }

                List<string> outcomes = [];
                foreach (ClientContact c in to)
                {
                    (_, string body) = ClientRequests.Compose(ctxFor(c.Name), rem.Channel, rem.Tone);
                    try
                    {
                        // The raw phone is passed, and SendWhatsAppAsync normalises it again.
                        outcomes.Add(await mx.SendWhatsAppAsync(c.Phone, body, ct).ConfigureAwait(false));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        outcomes.Add(c.Name + ": failed (" + Short(ex.Message) + ")");
                    }
                }
                rem.Result = string.Join(" · ", outcomes);
                rem.Status = outcomes.All(o => o.Contains("failed")) ? "failed" : "sent";
                break;
            }
            case "call_task":
                // The system never places the call. The step is settled as manual and stamped with
                // the time.
                rem.Status = "manual";
                rem.Result = "call task for staff";
                // The number to call is part of the task, so it is surfaced here.
                rem.Recipient = string.Join(", ", contacts.Where(c => c.Phone.Length > 0).Select(c => c.Name + " " + c.Phone));
                break;
            case "partner_alert":
            {
                // Active partners with an email address on their user account.
                List<string> partners = users.All().Where(u => u.IsPartner && u.Active && u.Email.Length > 0).Select(u => u.Email).ToList();
                rem.Recipient = string.Join(", ", partners);
                rem.Status = "manual";
                rem.Result = "shown on the dashboard";
                // The alert stays "manual" even when emailed, because it is also shown on the
                // dashboard. A send failure propagates and marks the step failed.
                if (partners.Count > 0 && mx.EmailReady)
                {
                    // One message goes to all partners, with addresses comma-joined and split
                    // again by SendEmailAsync. It uses the text without a contact name.
                    await mx.SendEmailAsync(string.Join(",", partners), rem.Subject, rem.Body, ct).ConfigureAwait(false);
                    rem.Result = "emailed to partners and shown on the dashboard";
                }
                break;
            }
        }
        // Skipped and failed steps get no send time.
        if (rem.Status is "sent" or "manual")
        {
            rem.SentAtUtc = nowUtc;
        }
        return rem;
    }

    /// <summary>
    /// Caps a per-contact error at 120 characters so the joined result stays short.
    /// </summary>
    static string Short(string s) => s.Length > 120 ? s[..120] : s;
}
