using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Keeps the platform's operational log tables from growing forever (size and speed).
///
/// Audit: request log is short (<see cref="AuditRetentionDto.RequestMonths"/>), change log is long
/// (<see cref="AuditRetentionDto.ChangeMonths"/>). Both are admin-editable in platform settings.
///
/// Shop copies: removed after 30 days per backup. Errors: 30 days. SMS/email: 180 days.
/// Shop message log: admin-editable months. Unfinished sign-up / checkout: cleaned at bounded ages.
/// </summary>
public sealed class LogRetentionHostedService(
    IServiceScopeFactory scopes, ILogger<LogRetentionHostedService> log) : BackgroundService
{
    static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(200);

    // EF binds {0} as the cutoff timestamp parameter and {1} as the LIMIT N parameter.

    // Audit:
    const int BatchSize = 2000;
    const int MaxBatchesPerRun = 500;
    const string ActivitySql =
        """
        DELETE FROM activity_logs WHERE "Id" IN (
            SELECT "Id" FROM activity_logs WHERE "OccurredAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;
    // Aegis request log: rows without a Before/After snapshot, governed by the shorter setting.
    const string RequestSql =
        """
        DELETE FROM aegis."AuditLogs" WHERE "Id" IN (
            SELECT "Id" FROM aegis."AuditLogs"
            WHERE "CreatedAt" < {0} AND "Before" IS NULL AND "After" IS NULL
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;
    // Aegis change log — every row, governed by the longer setting.
    const string RequestChangeSql =
        """
        DELETE FROM aegis."AuditLogs" WHERE "Id" IN (
            SELECT "Id" FROM aegis."AuditLogs" WHERE "CreatedAt" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;

    // Error logs:
    const int ErrorLogDays = 30;
    const string ErrorSql =
        """
        DELETE FROM error_logs WHERE "Id" IN (
            SELECT "Id" FROM error_logs WHERE "OccurredAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;

    // Unfinished sign-up / checkout:
    const int LeadDays = 365;
    const string LeadSql =
        """
        DELETE FROM signup_leads WHERE "Id" IN (
            SELECT "Id" FROM signup_leads WHERE "LastSeenAtUtc" < {0} AND "RegisteredUserId" IS NULL
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;
    const int CheckoutDays = 180;
    const string CheckoutSql =
        """
        DELETE FROM checkout_attempts WHERE "Id" IN (
            SELECT "Id" FROM checkout_attempts WHERE "LastSeenAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;

    // SMS and email logs:
    const int SmsLogDays = 180;
    const string SmsLogSql =
        """
        DELETE FROM sms_logs WHERE "Id" IN (
            SELECT "Id" FROM sms_logs WHERE "CreatedAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;
    const string EmailLogSql =
        """
        DELETE FROM email_logs WHERE "Id" IN (
            SELECT "Id" FROM email_logs WHERE "CreatedAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;
    // Shop message log, governed by the admin-editable message retention.
    const string MessageSql =
        """
        DELETE FROM notification_logs WHERE "Id" IN (
            SELECT "Id" FROM notification_logs WHERE "CreatedAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;

    // Shop manager copies (desktop_link_backups): drop after 30 days.
    internal const int ShopCopyDays = 30;
    const string ShopCopySql =
        """
        DELETE FROM desktop_link_backups WHERE "Id" IN (
            SELECT "Id" FROM desktop_link_backups WHERE "TakenAtUtc" < {0}
            LIMIT {1} FOR UPDATE SKIP LOCKED)
        """;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Wait five minutes after startup before the first sweep; if the host stops during
            // this wait, the service returns without sweeping.
            await Task.Delay(TimeSpan.FromMinutes(5), ct);
        }
        catch (OperationCanceledException) { return; }

        // The first sweep runs right after the startup wait, then once per tick. PeriodicTimer
        // does not queue missed ticks, so a sweep longer than 24 hours delays the next one instead
        // of stacking runs.
        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try { await SweepAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Audit log retention sweep failed; retrying tomorrow.");
            }

            // If the host cancels during this wait, the exception ends ExecuteAsync, which the
            // host treats as a normal stop.
            if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
        }
    }

    internal async Task SweepAsync(CancellationToken ct)
    {
        // A fresh scope per run gives each sweep its own DbContext instead of holding one for the
        // life of this singleton.
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Retention ages are platform-admin settings: read once per run and feed them through the
        // cutoff parameters below.
        var keep = await AuditRetentionDto.LoadAsync(scope.ServiceProvider.GetRequiredService<IPlatformSettingsService>(), ct);

        var now = DateTimeOffset.UtcNow;
        // AddMonths keeps the time of day and clamps to the month's last day, e.g. 31 May minus 3
        // months gives 28 or 29 February.
        var requestCutoff = now.AddMonths(-keep.RequestMonths);
        var changeCutoff = now.AddMonths(-keep.ChangeMonths);
        // activity_logs uses the longer change-log age, not the request-log age.
        var activity = await DeleteOlderAsync(db, ActivitySql, changeCutoff, ct);
        // The first statement removes snapshot-free rows past the shorter age; the second removes
        // every row past the longer age. If RequestMonths is not smaller than ChangeMonths, the
        // second statement covers all that the first would.
        var requests = await DeleteOlderAsync(db, RequestSql, requestCutoff, ct)
                     + await DeleteOlderAsync(db, RequestChangeSql, changeCutoff, ct);

        // Operational records — short retention.
        var errors = await DeleteOlderAsync(db, ErrorSql, now.AddDays(-ErrorLogDays), ct);
        // Sign-ups that became a registered user are never removed here, whatever their age.
        var leads  = await DeleteOlderAsync(db, LeadSql, now.AddDays(-LeadDays), ct)
                   + await DeleteOlderAsync(db, CheckoutSql, now.AddDays(-CheckoutDays), ct);

        // Paid outbound SMS + owner email log — short retention.
        var sms = await DeleteOlderAsync(db, SmsLogSql, now.AddDays(-SmsLogDays), ct)
                + await DeleteOlderAsync(db, EmailLogSql, now.AddDays(-SmsLogDays), ct);

        // Shop message log — admin-editable months.
        var messages = await DeleteOlderAsync(db, MessageSql, now.AddMonths(-keep.MessageMonths), ct);

        // Shop copies — 30-day hard window.
        var shopBackups = await PurgeShopCopiesAsync(db, now, ct);
        // Each count is logged only when non-zero, so quiet days write nothing.
        if (shopBackups > 0)
            log.LogInformation(
                "Retention: removed {Copies} kept shop cop(ies) older than {Days} days.",
                shopBackups, ShopCopyDays);

        if (messages > 0)
            log.LogInformation(
                "Retention: removed {Messages} shop message log row(s) older than {Months} months.",
                messages, keep.MessageMonths);

        if (sms > 0)
            log.LogInformation(
                "Retention: removed {Sms} SMS / email log row(s) older than {Days} days.",
                sms, SmsLogDays);

        if (errors + leads > 0)
            log.LogInformation(
                "Retention: removed {Errors} error log line(s) and {Leads} unfinished sign-up(s) / old checkout attempt(s).",
                errors, leads);

        if (activity + requests > 0)
            log.LogInformation(
                "Audit retention: removed {Activity} activity and {Requests} request log line(s) (kept {RequestMonths}/{ChangeMonths} months).",
                activity, requests, keep.RequestMonths, keep.ChangeMonths);
    }

    /// <summary>Shop-manager copies: deleted 20 rows per batch, aged out on a fixed window.</summary>
    internal static Task<int> PurgeShopCopiesAsync(AppDbContext db, DateTimeOffset now, CancellationToken ct) =>
        DeleteOlderAsync(db, ShopCopySql, now.AddDays(-ShopCopyDays), ct, batch: 20);

    /// <summary>
    /// Deletes in batches until one comes back short. Each table is capped at MaxBatchesPerRun
    /// batches per run: 500 × 2000 = 1,000,000 rows, or 500 × 20 = 10,000 for shop copies. Rows
    /// left over are taken on the next run.
    /// </summary>
    static async Task<int> DeleteOlderAsync(
        AppDbContext db, string sql, DateTimeOffset cutoff, CancellationToken ct, int batch = BatchSize)
    {
        var total = 0;
        for (var i = 0; i < MaxBatchesPerRun; i++)
        {
            // The cutoff and batch size are bound as parameters {0} and {1}. SKIP LOCKED passes
            // over rows another transaction holds, so those rows wait for a later batch or run.
            var deleted = await db.Database.ExecuteSqlRawAsync(sql, [cutoff, batch], ct);
            total += deleted;
            // A short batch means nothing older is left. When the count is an exact multiple of
            // the batch size, one extra empty batch runs.
            if (deleted < batch) break;
            // The 200 ms pause between full batches eases load on the database; at the cap this
            // adds about 100 seconds per table.
            await Task.Delay(Pause, ct);
        }

        return total;
    }
}
