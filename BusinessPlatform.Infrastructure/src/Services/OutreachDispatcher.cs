using System.Data;
using System.Data.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Works the queue in <c>outreach_messages</c>: claims the rows that are due, renders them
/// from their templates and sends them.
///
/// <list type="bullet">
///   <item><description><b>The saved subject is sent.</b>
///   An email row is rendered with the subject it was queued with, not one re-derived
///   from the template.</description></item>
///   <item><description><b>A batch per channel.</b>
///   All email for a tick goes to the email sender's <c>SendBatchAsync</c> and all text
///   messages to the SMS sender's <c>SendBatchAsync</c>, so each sender paces the whole
///   set rather than one message at a time.</description></item>
/// </list>
/// </summary>
public sealed class OutreachDispatcher : IOutreachDispatcher
{    private const int MaxAttempts = 3;

    // Much longer than any plausible batch, so that a legitimately slow batch cannot be
    // claimed from under a send that is still running.
    private static readonly TimeSpan LeaseTimeout = TimeSpan.FromMinutes(15);

    private readonly AppDbContext _db;
    private readonly IEmailSender _sender;
    private readonly ISmsSender _sms;
    private readonly PlatformOutreachService _outreach;
    private readonly ILogger<OutreachDispatcher> _log;

    public OutreachDispatcher(AppDbContext db, IEmailSender sender, ISmsSender sms,
        PlatformOutreachService outreach, ILogger<OutreachDispatcher> log)
    {
        _sms = sms;
        _db = db;
        _sender = sender;
        _outreach = outreach;
        _log = log;
    }

    /// <summary>
    /// Claims up to <paramref name="max"/> due messages and sends them; returns how many
    /// went out. Safe to call again immediately and safe to run concurrently — see
    /// <see cref="ClaimAsync"/>.
    /// </summary>
    public async Task<int> DrainAsync(int max, CancellationToken ct)
    {
        // The batch is clamped to 1..100, so 0 or a negative value claims one row and 500 claims
        // 100.
        var claimed = await ClaimAsync(Math.Clamp(max, 1, 100), ct);
        if (claimed.Count == 0) return 0;

        var switches = await OutreachSwitches.LoadAsync(_db, ct);

        // Automatic messages only. The same queue also carries an operator's marketing sends
        // and the console's test recipient, and switching automation off must not stop
        // either of those. Automatic rows on a switched-off channel are marked failed.
        var switchedOff = claimed.Where(r => r.Segment is not null && r.Segment.StartsWith("auto:")
            && (r.Channel == OutreachChannel.Sms ? !switches.LifecycleSms : r.Channel == OutreachChannel.Email && !switches.LifecycleEmail))
            .ToList();
        if (switchedOff.Count > 0)
        {
            var offIds = switchedOff.Select(r => r.Id).ToList();
            await _db.OutreachMessages.Where(m => offIds.Contains(m.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Failed)
                    .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null)
                    .SetProperty(m => m.Error, "Not sent: automatic messages on this channel are switched off (Admin → Outreach).")
                    .SetProperty(m => m.UpdatedAtUtc, DateTimeOffset.UtcNow), ct);
            // ClaimedMessage is a record, so Except removes the switched-off rows by value.
            claimed = claimed.Except(switchedOff).ToList();
            if (claimed.Count == 0) return 0;
        }

        var renderable = new List<(ClaimedMessage Row, EmailMessage Mail)>(claimed.Count);
        var texts = new List<(ClaimedMessage Row, SmsMessage Text)>();
        var unrenderable = new List<ClaimedMessage>();
        foreach (var row in claimed)
        {
            // Resolved by the template key saved with the row.
            var t = OutreachCatalog.FindTemplate(row.TemplateKey);
            // A row whose template key has no catalog entry is failed permanently, since retrying
            // cannot bring the template back.
            if (t is null) { unrenderable.Add(row); continue; }

            if (row.Channel == OutreachChannel.Sms)
            {
                var text = _outreach.TextFor(t.Key, row.Language, row.ToName, row.BusinessName, row.Note, OutreachChannel.Sms);
                // A text row with no phone number cannot be sent, so it fails permanently instead
                // of being retried.
                if (text is null || row.ToPhone is null) { unrenderable.Add(row); continue; }
                texts.Add((row, new SmsMessage(row.ToPhone, text)));
            }
            else
            {
                // The subject saved with the row is the one sent. Re-deriving it from the
                // template is precisely what would quietly repaint a queued campaign.
                var mail = _outreach.Render(t, row.ToName, row.BusinessName, row.Note, row.Subject, row.Language);
                renderable.Add((row, new EmailMessage
                {
                    To = new EmailAddress(row.ToEmail, row.ToName),
                    Subject = mail.Subject,
                    HtmlBody = mail.HtmlBody,
                }));
            }
        }

        var sent = new List<Guid>(renderable.Count);
        var failed = new List<ClaimedMessage>();

        // One log scope around the whole batch, not one per message, so the batch's
        // traffic is recorded as the worker's.
        if (renderable.Count > 0)
        {
            // The scope is disposed at the end of this block, so it covers only the email batch.
            // SMS is tagged by its own scope below.
            using var tag = EmailLogScope.Begin(Domain.Messaging.EmailLogSource.Marketing, "outreach");
            var results = await _sender.SendBatchAsync(renderable.Select(r => r.Mail).ToList(), ct);

            // SendBatchAsync returns a result for every message, so the two lists
            // ordinarily match index for index. If a provider ever returns fewer, the
            // unmatched remainder is left as a transient failure and retried rather than
            // silently marked sent.
            for (var i = 0; i < renderable.Count; i++)
            {
                // A missing result counts as a failure. Only an explicit true marks a row sent.
                if (i < results.Count && results[i])
                    sent.Add(renderable[i].Row.Id);
                else
                    failed.Add(renderable[i].Row);
            }
        }

        if (texts.Count > 0)
        {
            using var tag = SmsLogScope.Begin(Domain.Messaging.SmsLogSource.Platform);
            var results = await _sms.SendBatchAsync(texts.Select(t => t.Text).ToList(), ct);
            for (var i = 0; i < texts.Count; i++)
            {
                // The same rule holds for SMS: a missing or unsuccessful result sends the row to
                // retry or give-up.
                if (i < results.Count && results[i].Success) sent.Add(texts[i].Row.Id);
                else failed.Add(texts[i].Row);
            }
        }

        // One timestamp is shared by every status update below, so all rows settled in a tick
        // carry the same UpdatedAtUtc.
        var now = DateTimeOffset.UtcNow;

        if (unrenderable.Count > 0)
        {
            var orphanIds = unrenderable.Select(r => r.Id).ToList();
            await _db.OutreachMessages.Where(m => orphanIds.Contains(m.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Failed)
                    .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null)
                    .SetProperty(m => m.Error, "The template this was queued with no longer exists, or has no text version.")
                    .SetProperty(m => m.UpdatedAtUtc, now), ct);
            // The same count also covers SMS rows that have a template but no text version or no
            // phone number.
            _log.LogWarning("Outreach: {Count} queued message(s) referenced a template that no longer exists.", unrenderable.Count);
        }

        if (sent.Count > 0)
        {
            // Each row records the instant its batch went out.
            await _db.OutreachMessages.Where(m => sent.Contains(m.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Sent)
                    .SetProperty(m => m.SentAtUtc, now)
                    .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null)
                    .SetProperty(m => m.Error, (string?)null)
                    .SetProperty(m => m.UpdatedAtUtc, now), ct);
        }

        // Attempts was already incremented by the claim, so it counts the try that just failed.
        // With MaxAttempts at 3, rows on their first or second try are retried and the third
        // failure gives up.
        var retry = failed.Where(f => f.Attempts < MaxAttempts).Select(f => f.Id).ToList();
        var giveUp = failed.Where(f => f.Attempts >= MaxAttempts).Select(f => f.Id).ToList();

        if (retry.Count > 0)
        {
            // Retried rows go back to Queued with a 10-minute delay. The claim query ignores them
            // until NextAttemptAtUtc has passed.
            var next = now.AddMinutes(10);
            await _db.OutreachMessages.Where(m => retry.Contains(m.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Queued)
                    .SetProperty(m => m.NextAttemptAtUtc, next)
                    .SetProperty(m => m.Error, "The mail server or SMS gateway did not accept this message. Retrying.")
                    .SetProperty(m => m.UpdatedAtUtc, now), ct);
        }

        if (giveUp.Count > 0)
        {
            // Given-up rows clear NextAttemptAtUtc and become Failed, so the claim query never
            // selects them again.
            await _db.OutreachMessages.Where(m => giveUp.Contains(m.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Failed)
                    .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null)
                    .SetProperty(m => m.Error, "The mail server or SMS gateway refused this message after several attempts.")
                    .SetProperty(m => m.UpdatedAtUtc, now), ct);
        }

        if (failed.Count > 0)
            _log.LogWarning("Outreach batch: {Sent} sent, {Failed} not accepted ({GaveUp} abandoned).", sent.Count, failed.Count, giveUp.Count);
        else
            _log.LogInformation("Outreach batch: {Sent} message(s) sent.", sent.Count);

        // Switched-off and unrenderable rows are not counted, only rows the senders accepted.
        return sent.Count;
    }

    /// <summary>
    /// <c>UPDATE … RETURNING</c> in one round trip, row-locking, skipping anything another
    /// instance holds.
    /// </summary>
    private async Task<List<ClaimedMessage>> ClaimAsync(int batch, CancellationToken ct)
    {
        // A row whose owner died on its last permitted attempt cannot be claimed again, so it is
        // settled as Failed here instead of staying in Sending.
        var leaseExpired = DateTimeOffset.UtcNow - LeaseTimeout;
        await _db.OutreachMessages
            .Where(m => m.Status == OutreachStatus.Sending && m.UpdatedAtUtc < leaseExpired && m.Attempts >= MaxAttempts)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, OutreachStatus.Failed)
                .SetProperty(m => m.NextAttemptAtUtc, (DateTimeOffset?)null)
                .SetProperty(m => m.Error, "The last attempt to send this message was interrupted, so it was not sent.")
                .SetProperty(m => m.UpdatedAtUtc, DateTimeOffset.UtcNow), ct);

        // Not ExecuteSqlAsync: that returns only a count, and the claimed rows are needed.
        var connection = _db.Database.GetDbConnection();
        // The connection stays under the context's ownership and is not disposed here. It is only
        // opened when closed, so an open one, such as inside a transaction, is reused.
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(ct);

        await using var command = (NpgsqlCommand)connection.CreateCommand();

        // The inner select tests Attempts before the increment, so a row is claimed at most
        // MaxAttempts times. FOR UPDATE SKIP LOCKED lets concurrent instances take disjoint rows
        // instead of waiting, and the same UPDATE marks them Sending so the next claim skips them.
        command.CommandText = """
            UPDATE outreach_messages
               SET "Status" = @sending, "Attempts" = "Attempts" + 1, "UpdatedAtUtc" = @now
            WHERE "Id" IN (
                SELECT "Id" FROM outreach_messages
                WHERE (
                        ("Status" = @queued AND ("NextAttemptAtUtc" IS NULL OR "NextAttemptAtUtc" <= @now))
                        -- A claim whose owner died. Without this the row would sit in "Sending"
                        -- forever, which looks to an operator exactly like a message that vanished.
                        OR ("Status" = @sending AND "UpdatedAtUtc" < @stale)
                      )
                  AND "Attempts" < @maxAttempts
                ORDER BY "Id"
                FOR UPDATE SKIP LOCKED
                LIMIT @batch
            )
            RETURNING "Id", "ToEmail", "ToName", "BusinessName", "TemplateKey", "Subject", "Note", "Attempts",
                      "Channel", "Language", "ToPhone", "Segment"
            """;

        // Npgsql rejects a command whose transaction differs from the connection's open one, so a
        // command created from the raw connection must join any transaction the context already
        // started.
        if (_db.Database.CurrentTransaction is { } transaction)
            command.Transaction = (NpgsqlTransaction)transaction.GetDbTransaction();

        command.Parameters.Add(new NpgsqlParameter("sending", NpgsqlDbType.Integer) { Value = (int)OutreachStatus.Sending });
        command.Parameters.Add(new NpgsqlParameter("queued", NpgsqlDbType.Integer) { Value = (int)OutreachStatus.Queued });
        var now = DateTimeOffset.UtcNow;
        command.Parameters.Add(new NpgsqlParameter("now", NpgsqlDbType.TimestampTz) { Value = now });
        // The stale cutoff is 15 minutes before this claim's own timestamp, so a row stuck in
        // Sending becomes claimable again once its last update is older than now minus
        // LeaseTimeout.
        command.Parameters.Add(new NpgsqlParameter("stale", NpgsqlDbType.TimestampTz) { Value = now - LeaseTimeout });
        command.Parameters.Add(new NpgsqlParameter("maxAttempts", NpgsqlDbType.Integer) { Value = MaxAttempts });
        command.Parameters.Add(new NpgsqlParameter("batch", NpgsqlDbType.Integer) { Value = batch });

        var rows = new List<ClaimedMessage>(batch);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Ordinals here must follow the RETURNING column list exactly. Adding or reordering a
            // returned column means changing every index below.
            rows.Add(new ClaimedMessage(
                reader.GetGuid(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6), reader.GetInt32(7),
                (OutreachChannel)reader.GetInt32(8), reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return rows;
    }

    private sealed record ClaimedMessage(Guid Id, string ToEmail, string? ToName, string? BusinessName,
        string TemplateKey, string Subject, string? Note, int Attempts, OutreachChannel Channel,
        string Language, string? ToPhone, string? Segment);
}
