/*
 * Runs platform outreach campaigns through three phases that TickAsync calls in a fixed order:
 * start due campaigns, send to a batch of their recipients, then mark finished campaigns complete.
 * Campaigns and recipient rows are claimed with raw PostgreSQL UPDATE statements using SKIP
 * LOCKED, so concurrent dispatchers take disjoint rows. DrainAsync loads the claimed rows into the
 * shared DbContext and applies caps, switches and quiet hours to decide which channels go out now.
 * It then passes per-channel work lists to the four send methods, which mark successes and report
 * failures through a callback, and saves every outcome with one SaveChanges. The startingId field
 * carries the claimed campaign from a failed start attempt to CancelBrokenAsync.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using EmailMessage = BusinessPlatform.Email.EmailMessage;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Runs the platform-operator campaigns: starts the ones that are due, drains their
/// recipients across push, in-app, e-mail and SMS, and completes campaigns whose
/// recipients are all done.
/// </summary>
public sealed class PlatformCampaignDispatcher(
    AppDbContext db,
    PlatformCampaignService service,
    IPushSender push,
    IEmailSender email,
    IEmailTemplateRenderer renderer,
    ISmsSender sms,
    ILogger<PlatformCampaignDispatcher> log) : IPlatformCampaignDispatcher
{
    /// <summary>
    /// Number of send passes with a failure a row may take; once Attempts reaches this,
    /// still-failing channels become Failed instead of Pending.
    /// </summary>
    private const int MaxAttempts = 3;

    // A claimed row becomes claimable again once its lease has lapsed.
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Delay before a row with a failed channel becomes claimable again; DrainAsync sets
    /// NextAttemptAtUtc to now plus this.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(10);

    // The campaign claimed by the current start attempt, if the claim got that far.
    private Guid? startingId;

    /// <summary>
    /// Starting runs first, so a campaign started in this tick already has recipient rows that the
    /// drain can claim. Completion runs last, so it sees the outcomes saved by the drain. Returns
    /// the number of recipient rows processed, not the number of messages sent.
    /// </summary>
    public async Task<int> TickAsync(int batchSize, CancellationToken ct)
    {
        await StartDueAsync(ct);
        // The batch size is held between 1 and 200, so 0 becomes 1 and 500 becomes 200.
        var done = await DrainAsync(Math.Clamp(batchSize, 1, 200), ct);
        // A started campaign that got zero recipients matches the NOT EXISTS check at once and is
        // completed in the same tick.
        await CompleteFinishedAsync(ct);
        return done;
    }

    /// <summary>
    /// Starts every campaign whose <c>ScheduledAtUtc</c> has passed — one at a time, each
    /// in its own transaction, at most five per tick.
    ///
    /// <para><b>A campaign that cannot start is cancelled, not put back.</b> Returning it to
    /// <c>Scheduled</c> would leave <c>ScheduledAtUtc</c> passed, so every later tick would
    /// claim it again and fail the same way.</para>
    /// </summary>
    public async Task<int> StartDueAsync(CancellationToken ct)
    {
        var started = 0;
        // The execution strategy may rerun the whole lambda on a transient database error, so
        // everything the lambda needs is set up inside it.
        var strategy = db.Database.CreateExecutionStrategy();
        // The guard caps work at five start attempts per tick, successful or not, so one tick
        // cannot spend unbounded time enumerating recipients.
        for (var guard = 0; guard < 5; guard++)
        {
            Guid? claimed = null;
            try
            {
                claimed = await strategy.ExecuteAsync(async () =>
                {
                    // A retry starts from a clean tracker so rows from a failed attempt do not
                    // linger into the next one.
                    db.ChangeTracker.Clear();
                    // Reset before the claim so a failure before ClaimCampaignAsync returns leaves
                    // nothing for CancelBrokenAsync to cancel.
                    startingId = null;
                    var now = DateTimeOffset.UtcNow;
                    await using var tx = await db.Database.BeginTransactionAsync(ct);

                    // The claim joins this transaction, so the switch to Sending is undone if
                    // building or saving the recipients fails.
                    var id = await ClaimCampaignAsync(now, ct);
                    startingId = id;
                    // No due campaign is left, so the loop stops early.
                    if (id is null) { await tx.RollbackAsync(ct); return null; }

                    var c = await db.OutreachCampaigns.FirstAsync(x => x.Id == id.Value, ct);
                    // The recipient rows are built from the campaign and the same timestamp used
                    // for the claim.
                    var rows = await service.BuildRecipientsAsync(c, now, ct);
                    db.PlatformCampaignRecipients.AddRange(rows);
                    // RecipientCount is written together with the rows, so the count and the
                    // inserted rows commit in one transaction.
                    c.RecipientCount = rows.Count;

                    // SaveChanges must come before the commit; otherwise the transaction would
                    // commit only the status change.
                    await db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                    return id;
                });
                // A null claim means no more due campaigns, so the loop ends without counting.
                if (claimed is null) break;
                started++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The tracker is cleared so half-added recipient rows from the failed attempt are
                // not saved by a later SaveChanges.
                db.ChangeTracker.Clear();
                log.LogError(ex, "Campaign could not start; it will be cancelled.");
                // The transaction rolled back, so the campaign is Scheduled again and still due;
                // cancelling it stops the next iteration from claiming it.
                await CancelBrokenAsync(ex, ct);
            }
        }
        return started;
    }

    /// <summary>Claims one due, unclaimed campaign for this start tick.</summary>
    private async Task<Guid?> ClaimCampaignAsync(DateTimeOffset now, CancellationToken ct)
    {
        // The raw command needs an open connection; inside the start transaction it is already
        // open.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);

        // ADO.NET's ExecuteScalarAsync returns null when the UPDATE matches no row, which becomes
        // a null Guid? below.
        await using var command = (NpgsqlCommand)connection.CreateCommand();
        // The oldest scheduled campaign is taken first, with Id as a tiebreak. SKIP LOCKED makes a
        // concurrent dispatcher pass over a campaign already locked here rather than wait for it.
        command.CommandText = """
            UPDATE outreach_campaigns SET "Status" = @sending, "StartedAtUtc" = @now
            WHERE "Id" = (
                SELECT "Id" FROM outreach_campaigns
                WHERE "Status" = @scheduled AND "ScheduledAtUtc" <= @now
                ORDER BY "ScheduledAtUtc", "Id"
                FOR UPDATE SKIP LOCKED
                LIMIT 1)
            RETURNING "Id"
            """;
        // Join the EF transaction when one is active so the claim and the enumeration
        // commit or roll back together.
        if (db.Database.CurrentTransaction is { } currentTx)
            command.Transaction = (NpgsqlTransaction)currentTx.GetDbTransaction();
        // Statuses are bound as smallint, matching how the enum is compared in the table.
        command.Parameters.Add(new NpgsqlParameter("sending", NpgsqlDbType.Smallint) { Value = (short)PlatformCampaignStatus.Sending });
        command.Parameters.Add(new NpgsqlParameter("scheduled", NpgsqlDbType.Smallint) { Value = (short)PlatformCampaignStatus.Scheduled });
        command.Parameters.Add(new NpgsqlParameter("now", NpgsqlDbType.TimestampTz) { Value = now });

        var value = await command.ExecuteScalarAsync(ct);
        return value as Guid?;
    }

    /// <summary>
    /// State that cannot make progress is not retryable. Cancelling keeps the next tick
    /// able to start normal due campaigns without repeatedly retrying this poison row.
    /// </summary>
    private async Task CancelBrokenAsync(Exception ex, CancellationToken ct)
    {
        // The stored error is cut to 300 characters.
        var where = "Could not start: " + ex.Message;
        if (where.Length > 300) where = where[..300];

        // Nothing was claimed, so there is no campaign to cancel.
        if (startingId is not { } failedId) return;

        // The filter also requires Scheduled and due, so a campaign changed by someone else in the
        // meantime is left alone.
        var now = DateTimeOffset.UtcNow;
        // This targets only the campaign that the failed attempt had claimed.
        await db.OutreachCampaigns
            .Where(c => c.Id == failedId && c.Status == PlatformCampaignStatus.Scheduled && c.ScheduledAtUtc <= now)
            .OrderBy(c => c.ScheduledAtUtc)
            .ThenBy(c => c.Id)
            .Take(1)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.Status, PlatformCampaignStatus.Cancelled)
                .SetProperty(c => c.Error, where)
                .SetProperty(c => c.CompletedAtUtc, now),
                ct);
    }

    /// <summary>
    /// Leases up to <paramref name="batch"/> pending recipients of sending campaigns.
    /// <para>The claim is an <c>UPDATE … FOR UPDATE OF r SKIP LOCKED RETURNING</c>: two
    /// instances, and an overlapping tick, partition the work rather than sending it twice.
    /// A lease instead of a status column means a crash needs no unstick job — the row is
    /// simply claimable again once the lease has lapsed.</para>
    /// </summary>
    private async Task<List<Guid>> ClaimRowsAsync(int batch, DateTimeOffset now, CancellationToken ct)
    {
        // Same connection handling as ClaimCampaignAsync; DrainAsync calls this outside an
        // explicit transaction, so the UPDATE commits on its own.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);

        await using var command = (NpgsqlCommand)connection.CreateCommand();
        // A row qualifies only if it is not done, its campaign is Sending, its retry time has
        // come, and it has no live lease. The JOIN locks only the recipient rows (OF r), not the
        // campaigns.
        command.CommandText = """
            UPDATE platform_campaign_recipients SET "ClaimedAtUtc" = @now
            WHERE "Id" IN (
                SELECT r."Id" FROM platform_campaign_recipients r
                JOIN outreach_campaigns c ON c."Id" = r."CampaignId"
                WHERE r."IsDone" = FALSE AND c."Status" = @sending
                  AND (r."NextAttemptAtUtc" IS NULL OR r."NextAttemptAtUtc" <= @now)
                  AND (r."ClaimedAtUtc" IS NULL OR r."ClaimedAtUtc" < @stale)
                ORDER BY r."Id"
                FOR UPDATE OF r SKIP LOCKED
                LIMIT @batch)
            RETURNING "Id"
            """;
        if (db.Database.CurrentTransaction is { } currentTx)
            command.Transaction = (NpgsqlTransaction)currentTx.GetDbTransaction();
        command.Parameters.Add(new NpgsqlParameter("sending", NpgsqlDbType.Smallint) { Value = (short)PlatformCampaignStatus.Sending });
        command.Parameters.Add(new NpgsqlParameter("now", NpgsqlDbType.TimestampTz) { Value = now });
        // Rows claimed before now minus the 15-minute lease count as abandoned: a row claimed at
        // 10:00 is claimable again after 10:15.
        command.Parameters.Add(new NpgsqlParameter("stale", NpgsqlDbType.TimestampTz) { Value = now - Lease });
        command.Parameters.Add(new NpgsqlParameter("batch", NpgsqlDbType.Integer) { Value = batch });

        // Only the ids come back; DrainAsync loads the tracked entities in a second query.
        var ids = new List<Guid>(batch);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            ids.Add(reader.GetGuid(0));
        return ids;
    }

    /// <summary>
    /// One send pass: claims up to <paramref name="batch"/> recipients, applies the
    /// frequency cap, the daily marketing limit, the channel switches and quiet hours,
    /// sends each channel, and records the outcome.
    /// </summary>
    private async Task<int> DrainAsync(int batch, CancellationToken ct)
    {
        // One timestamp is used for the claim, caps, quiet hours and retry times in this pass.
        var now = DateTimeOffset.UtcNow;
        var ids = await ClaimRowsAsync(batch, now, ct);
        if (ids.Count == 0) return 0;

        // These rows are tracked, so every status change below is written by the final
        // SaveChanges.
        var rows = await db.PlatformCampaignRecipients.Where(r => ids.Contains(r.Id)).ToListAsync(ct);
        var campaignIds = rows.Select(r => r.CampaignId).Distinct().ToList();
        // Campaigns are read untracked; this pass only reads their flags and texts.
        var campaigns = await db.OutreachCampaigns.AsNoTracking()
            .Where(c => campaignIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        // Only marketing rows of campaigns that honour the frequency cap are checked; if there are
        // none, the history query below is skipped.
        var cappedKeys = rows
            .Where(r => r.IsMarketing && !campaigns[r.CampaignId].IgnoreFrequencyCap)
            .Select(r => r.RecipientKey)
            .Distinct()
            .ToList();
        // The daily limit and today's per-user counts come from MarketingCap; the counts are then
        // raised in memory as this batch picks commercial sends.
        var dailyLimit = await MarketingCap.LoadAsync(db, ct);
        var cappedUsers = rows
            .Where(r => r.IsMarketing && r.UserId.HasValue && !campaigns[r.CampaignId].IgnoreFrequencyCap)
            .Select(r => r.UserId!.Value)
            .Distinct()
            .ToList();
        var sentToday = await MarketingCap.TodayAsync(db, cappedUsers, now, ct);
        // These are recent marketing sends to the same keys, each with its campaign, inside the
        // cap window.
        List<(string RecipientKey, Guid CampaignId)> recent =
            cappedKeys.Count == 0 ? [] : await RecentMarketingAsync(cappedKeys, now, ct);

        // These are the keys already given a marketing send in this batch, so a second campaign
        // for the same key within one pass is capped too.
        var pickedKeys = new HashSet<string>();
        var pushWork = new List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)>();
        var emailWork = new List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)>();
        var smsWork = new List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)>();
        var inAppWork = new List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)>();

        // The switches are read once per pass and apply to every row in it.
        var switches = await OutreachSwitches.LoadAsync(db, ct);
        foreach (var r in rows)
        {
            var campaign = campaigns[r.CampaignId];
            // A row claimed with nothing pending is closed and its lease released without sending.
            if (r.PushStatus != ChannelOutcome.Pending && r.InAppStatus != ChannelOutcome.Pending &&
                r.EmailStatus != ChannelOutcome.Pending &&
                r.SmsStatus != ChannelOutcome.Pending)
            {
                r.IsDone = true;
                r.ClaimedAtUtc = null;
                continue;
            }

            // A send to the same key for a different campaign within the window caps this row. An
            // earlier send for the same campaign does not, so a row that went out on one channel
            // can still retry another.
            if (r.IsMarketing && !campaign.IgnoreFrequencyCap &&
                (recent.Any(x => x.RecipientKey == r.RecipientKey && x.CampaignId != r.CampaignId) ||
                 pickedKeys.Contains(r.RecipientKey)))
            {
                SkipPending(r, "frequency cap");
                r.IsDone = true;
                r.ClaimedAtUtc = null;
                continue;
            }

            // The daily marketing limit covers SMS and e-mail; a commercial send that goes
            // out counts against it.
            if (r.IsMarketing && !campaign.IgnoreFrequencyCap && r.UserId is { } uid)
            {
                // Only pending SMS or e-mail counts toward the daily limit; push and in-app do
                // not.
                var commercial = r.SmsStatus == ChannelOutcome.Pending || r.EmailStatus == ChannelOutcome.Pending;
                // At the limit, only SMS and e-mail are skipped; push and in-app stay pending.
                // Under the limit, the count goes up by one per row, and only if an enabled
                // commercial channel will go out, so a user at 2 with a limit of 3 gets this send
                // and the next row for that user is held back.
                if (commercial && MarketingCap.Reached(dailyLimit, sentToday.GetValueOrDefault(uid)))
                {
                    if (r.SmsStatus == ChannelOutcome.Pending) r.SmsStatus = ChannelOutcome.Skipped;
                    if (r.EmailStatus == ChannelOutcome.Pending) r.EmailStatus = ChannelOutcome.Skipped;
                    r.Detail = Join(r.Detail, "daily marketing limit");
                }
                else if (commercial &&
                    ((r.SmsStatus == ChannelOutcome.Pending && switches.CampaignSms) ||
                     (r.EmailStatus == ChannelOutcome.Pending && switches.CampaignEmail)))
                    sentToday[uid] = sentToday.GetValueOrDefault(uid) + 1;
            }

            // Skipped rather than left pending, so a switched-off channel does not keep the row
            // open forever.
            if (!switches.CampaignSms && r.SmsStatus == ChannelOutcome.Pending)
            {
                r.SmsStatus = ChannelOutcome.Skipped;
                r.Detail = Join(r.Detail, "sms switched off");
            }

            if (!switches.CampaignEmail && r.EmailStatus == ChannelOutcome.Pending)
            {
                r.EmailStatus = ChannelOutcome.Skipped;
                r.Detail = Join(r.Detail, "email switched off");
            }

            if (r.PushStatus != ChannelOutcome.Pending && r.InAppStatus != ChannelOutcome.Pending &&
                r.EmailStatus != ChannelOutcome.Pending &&
                r.SmsStatus != ChannelOutcome.Pending)
            {
                // A row with nothing left to send is finished rather than left pending.
                r.IsDone = true;
                r.ClaimedAtUtc = null;
                continue;
            }

            // True when quiet hours apply now; a campaign can opt out with OverrideQuietHours.
            var commercialNow = !campaign.OverrideQuietHours && CampaignRules.IsQuietHour(now);
            var selected = false;
            // In-app and e-mail go out regardless of quiet hours.
            if (r.InAppStatus == ChannelOutcome.Pending)
            {
                inAppWork.Add((r, campaign));
                selected = true;
            }

            if (r.EmailStatus == ChannelOutcome.Pending)
            {
                emailWork.Add((r, campaign));
                selected = true;
            }

            // Push and SMS wait out the quiet hours.
            if (!commercialNow)
            {
                if (r.PushStatus == ChannelOutcome.Pending)
                {
                    pushWork.Add((r, campaign));
                    selected = true;
                }

                if (r.SmsStatus == ChannelOutcome.Pending)
                {
                    smsWork.Add((r, campaign));
                    selected = true;
                }
            }

            // The key is recorded only if something was selected, so a row deferred only by quiet
            // hours does not block another campaign's row for the same key in this batch.
            if (selected && r.IsMarketing) pickedKeys.Add(r.RecipientKey);
        }

        // Failures are collected per row id by the Fail callback the send methods receive; each
        // entry is a channel name matched by the switch below.
        var failures = new Dictionary<Guid, List<string>>();
        void Fail(PlatformCampaignRecipient recipient, string what)
        {
            if (!failures.TryGetValue(recipient.Id, out var list))
                failures[recipient.Id] = list = [];
            list.Add(what);
        }

        // Channels are sent one after another; in-app saves its notices itself before the others
        // run.
        if (inAppWork.Count > 0) await SendInAppAsync(inAppWork, now, Fail, ct);
        if (emailWork.Count > 0) await SendEmailAsync(emailWork, now, Fail, ct);
        if (smsWork.Count > 0) await SendSmsAsync(smsWork, Fail, ct);
        if (pushWork.Count > 0) await SendPushAsync(pushWork, Fail, ct);

        // Rows closed during selection are already final and skip the outcome logic.
        foreach (var row in rows)
        {
            if (row.IsDone)
                continue;
            // One pass counts as one attempt however many channels failed in it.
            if (failures.TryGetValue(row.Id, out var failed))
            {
                row.Attempts++;
                // With MaxAttempts 3, the first and second failing passes put channels back to
                // Pending; the third marks them Failed.
                var terminal = row.Attempts >= MaxAttempts;
                foreach (var item in failed)
                {
                    switch (item)
                    {
                        case "push":
                            row.PushStatus = terminal ? ChannelOutcome.Failed : ChannelOutcome.Pending;
                            break;
                        case "inapp":
                            row.InAppStatus = terminal ? ChannelOutcome.Failed : ChannelOutcome.Pending;
                            break;
                        case "email":
                            row.EmailStatus = terminal ? ChannelOutcome.Failed : ChannelOutcome.Pending;
                            break;
                        case "sms":
                            row.SmsStatus = terminal ? ChannelOutcome.Failed : ChannelOutcome.Pending;
                            break;
                    }
                }

                // The detail names the failed channels, e.g. "will retry: email, sms".
                row.Detail = Join(row.Detail, (terminal ? "failed: " : "will retry: ") + string.Join(", ", failed));
                // Set on every failure, including a terminal one; a terminal row with nothing else
                // pending is closed below anyway.
                row.NextAttemptAtUtc = now + RetryDelay;
            }
            else
            {
                // No failure in this pass, so the row may be claimed again at once if something is
                // still pending.
                row.NextAttemptAtUtc = null;
            }

            var campaign = campaigns[row.CampaignId];
            var pending = row.PushStatus == ChannelOutcome.Pending || row.InAppStatus == ChannelOutcome.Pending ||
                          row.EmailStatus == ChannelOutcome.Pending || row.SmsStatus == ChannelOutcome.Pending;
            // A row held back only by quiet hours is parked until the quiet period ends instead of
            // being reclaimed every tick. A failed row keeps its retry time instead.
            if (pending && !failures.ContainsKey(row.Id) && !campaign.OverrideQuietHours &&
                CampaignRules.IsQuietHour(now) &&
                (row.PushStatus == ChannelOutcome.Pending || row.SmsStatus == ChannelOutcome.Pending))
            {
                row.NextAttemptAtUtc = CampaignRules.NextQuietEnd(now);
            }

            // The row is done once no channel is pending; releasing the lease lets the next claim
            // see it.
            row.IsDone = !pending;
            row.ClaimedAtUtc = null;
        }

        // One save persists the statuses, counts, details and lease releases for the whole batch.
        await db.SaveChangesAsync(ct);
        return rows.Count;
    }

    /// <summary>
    /// Appends a reason with "; " and cuts the result to 300 characters, so repeated reasons cannot
    /// grow Detail without bound.
    /// </summary>
    private static string Join(string a, string b)
    {
        var joined = string.IsNullOrEmpty(a) ? b : a + "; " + b;
        return joined.Length <= 300 ? joined : joined[..300];
    }

    /// <summary>
    /// Marketing sends to the given recipient keys within the campaign cap window, with the
    /// campaign each went out for.
    /// </summary>
    private async Task<List<(string RecipientKey, Guid CampaignId)>> RecentMarketingAsync(List<string> keys, DateTimeOffset now, CancellationToken ct)
    {
        // The window reaches back service.CapHours hours from now; only rows with a recorded
        // SentAtUtc count as sends.
        var since = now.AddHours(-service.CapHours);
        var found = await db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => r.IsMarketing && r.SentAtUtc != null && r.SentAtUtc >= since && keys.Contains(r.RecipientKey))
            .Select(r => new { r.RecipientKey, r.CampaignId })
            .ToListAsync(ct);
        return found.Select(r => (r.RecipientKey, r.CampaignId)).ToList();
    }

    /// <summary>
    /// A JSON null gives a null result, which falls back to a Vars with all four values null.
    /// </summary>
    private static CampaignText.Vars VarsOf(PlatformCampaignRecipient r) =>
        JsonSerializer.Deserialize<CampaignText.Vars>(r.VarsJson, PlatformCampaignService.Json)
        ?? new CampaignText.Vars(null, null, null, null);

    /// <summary>
    /// The bn language picks the bn title and body; every other language uses the En texts.
    /// </summary>
    private static (string Title, string Body) Words(OutreachCampaign c, PlatformCampaignRecipient r, string renewLink)
    {
        var bn = r.Language == "bn";
        var vars = VarsOf(r);
        return (CampaignText.Fill(bn ? c.TitleBn : c.TitleEn, r.Name, vars, r.Language, renewLink),
                CampaignText.Fill(bn ? c.BodyBn : c.BodyEn, r.Name, vars, r.Language, renewLink));
    }

    /// <summary>
    /// Writes the in-app notices directly, skipping any user who already holds this
    /// campaign's notice.
    /// </summary>
    private async Task SendInAppAsync(List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)> work, DateTimeOffset now, Action<PlatformCampaignRecipient, string> fail, CancellationToken ct)
    {
        // The whole in-app batch succeeds or fails together, because its notices are saved in one
        // call.
        try
        {
            // UserId is read with the null-forgiving operator, so every in-app row is expected to
            // carry a user.
            var userIds = work.Select(w => w.Row.UserId!.Value).Distinct().ToList();
            var keys = work.Select(w => PlatformCampaignService.InAppKey(w.Campaign.Id)).Distinct().ToList();
            var found = await db.UserNotifications.IgnoreQueryFilters().AsNoTracking()
                .Where(n => n.DedupeKey != null && keys.Contains(n.DedupeKey) && userIds.Contains(n.AegisUserId))
                .Select(n => new { n.DedupeKey, n.AegisUserId })
                .ToListAsync(ct);
            // These are pairs of dedupe key and user that already have a notice, including rows
            // hidden by query filters, so a retry after a partial success writes no duplicate.
            var existing = found.Select(n => (n.DedupeKey!, n.AegisUserId)).ToHashSet();

            foreach (var (row, campaign) in work)
            {
                var key = PlatformCampaignService.InAppKey(campaign.Id);
                // An existing notice counts as sent. A row without a business id is also marked
                // sent, and no notice is written for it.
                if (existing.Contains((key, row.UserId!.Value)) || row.BusinessId is not { } businessId)
                {
                    row.InAppStatus = ChannelOutcome.Sent;
                    continue;
                }

                var (title, body) = Words(campaign, row, service.RenewLink());
                db.UserNotifications.Add(new UserNotification
                {
                    BusinessId = businessId,
                    AegisUserId = row.UserId.Value,
                    Type = UserNoticeType.Announcement,
                    Title = Trim(title, 256),
                    Body = Trim(body, 1024),
                    LinkUrl = campaign.LinkPath,
                    CreatedAtUtc = now,
                    DedupeKey = key,
                });
                row.InAppStatus = ChannelOutcome.Sent;
                // The first channel to succeed sets SentAtUtc; later ones keep it. The frequency
                // cap window reads this value.
                row.SentAtUtc ??= now;
            }

            // This save also writes any recipient-row changes tracked so far in this pass.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Campaign in-app insert failed.");
            // The unsaved notices are detached so the final SaveChanges in DrainAsync does not try
            // to insert them again.
            db.ChangeTracker.Entries<UserNotification>()
                .Where(e => e.State == EntityState.Added)
                .ToList()
                .ForEach(e => e.State = EntityState.Detached);
            foreach (var (row, _) in work)
            {
                // Every row in the batch, including those marked sent without a new notice, is put
                // back to Pending and reported as failed.
                row.InAppStatus = ChannelOutcome.Pending;
                fail(row, "inapp");
            }
        }
    }

    /// <summary>
    /// Cuts to at most max characters; used for the 256-character title and 1024-character body
    /// limits.
    /// </summary>
    private static string Trim(string s, int max) => s.Length > max ? s[..max] : s;

    private async Task SendEmailAsync(List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)> work, DateTimeOffset now, Action<PlatformCampaignRecipient, string> fail, CancellationToken ct)
    {
        // Messages are built in the same order as work, since results are matched back by index.
        var messages = new List<EmailMessage>(work.Count);
        foreach (var (row, campaign) in work)
        {
            var (title, body) = Words(campaign, row, service.RenewLink());
            var rendered = RenderEmail(campaign, row, title, body);
            messages.Add(new EmailMessage
            {
                To = new EmailAddress(row.ToEmail, row.Name),
                Subject = rendered.Subject,
                HtmlBody = rendered.HtmlBody,
            });
        }

        // The log scope tags this batch as marketing campaign mail while it is sent.
        using var emailTag = EmailLogScope.Begin(EmailLogSource.Marketing, "campaign", null);
        IReadOnlyList<bool> sent;
        try
        {
            sent = await email.SendBatchAsync(messages, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Campaign e-mail batch failed.");
            // A thrown batch leaves an empty result, so every row below is reported as failed.
            sent = [];
        }

        for (var i = 0; i < work.Count; i++)
        {
            var row = work[i].Row;
            // A result list shorter than the work list makes the rows past its end fail rather
            // than count as sent.
            if (i < sent.Count && sent[i])
            {
                row.EmailStatus = ChannelOutcome.Sent;
                row.SentAtUtc ??= now;
            }
            else
            {
                fail(row, "email");
            }
        }
    }

    private RenderedEmail RenderEmail(OutreachCampaign c, PlatformCampaignRecipient r, string title, string body)
    {
        // The bn language switches the button and footer wording.
        var bn = r.Language == "bn";
        var paragraphs = new StringBuilder();
        // Each non-empty line of the body becomes its own HTML-encoded paragraph; blank lines are
        // dropped.
        foreach (var line in body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            paragraphs.Append($"<p style=\"margin:0 0 10px;font-size:15px;line-height:23px;color:#5E6B62;\">{WebUtility.HtmlEncode(line.Trim())}</p>");

        // The button points at the per-recipient click link from the service.
        var button = $"<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:18px 0;\"><tr><td style=\"border-radius:10px;background:#0E5A43;\"><a href=\"{service.ClickLink(r.Id)}\" style=\"display:inline-block;padding:12px 24px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;\">{(bn ? "খুলুন" : "Open Cytanex")}</a></td></tr></table>";
        // Only marketing rows get the unsubscribe footer, linked per recipient.
        var footer = !r.IsMarketing
            ? ""
            : $"<p style=\"margin:14px 0 0;font-size:12px;line-height:18px;color:#8A948D;\">{(bn ? "এই ধরনের বার্তা আর না পেতে" : "To stop getting messages like this,")} <a href=\"{service.UnsubLink(r.Id)}\" style=\"color:#8A948D;\">{(bn ? "এখানে চাপুন" : "unsubscribe")}</a>.</p>";

        // Token names are matched case-insensitively; the name and paragraph text are HTML-encoded
        // here.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["name"] = WebUtility.HtmlEncode(CampaignText.FirstName(r.Name, bn)),
            ["note_html"] = paragraphs.ToString() + button + footer,
            ["subject"] = title,
        };
        // The campaign template is rendered in the recipient's language.
        return renderer.Render(EmailTemplate.Campaign, tokens, r.Language);
    }

    private async Task SendSmsAsync(List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)> work, Action<PlatformCampaignRecipient, string> fail, CancellationToken ct)
    {
        // SMS text is built by service.SmsText from the raw campaign body, not from Words, and it
        // receives the recipient id and marketing flag.
        var messages = work.Select(w =>
        {
            var text = w.Row.Language == "bn" ? w.Campaign.BodyBn : w.Campaign.BodyEn;
            return new SmsMessage(w.Row.ToPhone,
                service.SmsText(text, w.Row.Name, VarsOf(w.Row), w.Row.Language, w.Row.Id, w.Row.IsMarketing));
        }).ToList();

        IReadOnlyList<SmsSendResult> results;
        try
        {
            using (SmsLogScope.Begin(SmsLogSource.Platform, null, null, false))
                results = await sms.SendBatchAsync(messages, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Campaign SMS batch failed.");
            results = [];
        }

        // The send time is taken after the batch returns.
        var sentAt = DateTimeOffset.UtcNow;
        for (var i = 0; i < work.Count; i++)
        {
            var row = work[i].Row;
            // Results are matched by index; a missing or unsuccessful result reports the row as
            // failed.
            if (i < results.Count && results[i].Success)
            {
                row.SmsStatus = ChannelOutcome.Sent;
                row.SentAtUtc ??= sentAt;
            }
            else
            {
                fail(row, "sms");
            }
        }
    }

    private async Task SendPushAsync(List<(PlatformCampaignRecipient Row, OutreachCampaign Campaign)> work, Action<PlatformCampaignRecipient, string> fail, CancellationToken ct)
    {
        // Push goes one recipient at a time, so one failure does not fail the others.
        foreach (var (row, campaign) in work)
        {
            try
            {
                var (title, body) = Words(campaign, row, service.RenewLink());
                // The tag is "campaign-" plus the first 12 hex digits of the id in N format.
                await push.SendToUsersAsync(
                    [row.UserId!.Value],
                    new PushMessage(title, body, campaign.LinkPath, "campaign-" + campaign.Id.ToString("N")[..12]),
                    ct);
                row.PushStatus = ChannelOutcome.Sent;
                row.SentAtUtc ??= DateTimeOffset.UtcNow;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "Campaign push failed for a recipient.");
                fail(row, "push");
            }
        }
    }

    /// <summary>Marks sending campaigns complete once none of their recipients is pending.</summary>
    private async Task CompleteFinishedAsync(CancellationToken ct)
    {
        // This runs as its own statement, outside any transaction of this class.
        var now = DateTimeOffset.UtcNow;
        // A Sending campaign with no unfinished recipient row is completed, including one that has
        // no rows at all.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE outreach_campaigns SET "Status" = {(short)PlatformCampaignStatus.Completed}, "CompletedAtUtc" = {now}
            WHERE "Status" = {(short)PlatformCampaignStatus.Sending}
              AND NOT EXISTS (SELECT 1 FROM platform_campaign_recipients r WHERE r."CampaignId" = outreach_campaigns."Id" AND r."IsDone" = FALSE)
            """, ct);
    }

    /// <summary>Skips every still-pending channel of a recipient and records why.</summary>
    internal static void SkipPending(PlatformCampaignRecipient r, string why)
    {
        // Only pending channels change; sent, failed or already skipped outcomes are kept.
        if (r.PushStatus == ChannelOutcome.Pending) r.PushStatus = ChannelOutcome.Skipped;
        if (r.InAppStatus == ChannelOutcome.Pending) r.InAppStatus = ChannelOutcome.Skipped;
        if (r.EmailStatus == ChannelOutcome.Pending) r.EmailStatus = ChannelOutcome.Skipped;
        if (r.SmsStatus == ChannelOutcome.Pending) r.SmsStatus = ChannelOutcome.Skipped;
        r.Detail = Join(r.Detail, why);
    }
}
