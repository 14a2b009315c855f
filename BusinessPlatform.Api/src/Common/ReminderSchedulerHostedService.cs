using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Entities;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>Fires every user-facing reminder from existing business data, plus recorded custom ones: PWA notifications, optional SMS, and web push.</summary>
public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private static readonly TimeSpan BusinessDayOffset = TimeSpan.FromHours(6);

    internal const int ExpenseLeadDays = 3;

    private const string SuperAdminNormalisedName = "SUPERADMIN";

    private readonly IServiceScopeFactory _scopes;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<ReminderSchedulerHostedService> _log;

    public ReminderSchedulerHostedService(
        IServiceScopeFactory scopes, NpgsqlDataSource db, ILogger<ReminderSchedulerHostedService> log)
    {
        _scopes = scopes;
        _db = db;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first pass waits a couple of minutes after start-up rather than running at once.
        // Cancelling during that wait ends the service quietly.
        try { await Task.Delay(InitialDelay, ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The cluster lock named "reminders" keeps concurrent server instances from
                // running the same pass twice and sending duplicate notices.
                await ClusterLock.TryRunAsync(_db, "reminders", RunOnceAsync, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Reminder scheduler run failed; next run in {Interval}.", Interval);
            }
            try { await Task.Delay(UntilNextPass(DateTimeOffset.UtcNow), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Time from <paramref name="now"/> to the next pass: one minute past the hour,
    /// never more than an interval away.</summary>
    internal static TimeSpan UntilNextPass(DateTimeOffset now)
    {
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Offset);
        var target = hour.AddHours(1).AddMinutes(1);
        // Rounding up to the next hour plus one minute can overshoot: at 10:00:30 the target 11:01
        // is over an hour away, so it steps back to 10:01, thirty seconds off. At 10:59 the target
        // 11:01 is two minutes away and stays. The wait is never more than Interval.
        if (target - now > Interval) target = target.AddHours(-1);
        return target - now;
    }

    /// <summary>The permission that governs who may see a notice of this type in the bell — the
    /// same permission their report/list pages require, so the bell never reveals something the
    /// screen wouldn't. Null for types left informational for now.</summary>
    private static string? PermissionFor(UserNoticeType type) => type switch
    {
        UserNoticeType.InvoiceOverdue => "Sales.List",
        UserNoticeType.BillOverdue => "Purchase.List",
        UserNoticeType.LowStock => "Inventory.View",
        UserNoticeType.StockExpiry => "Inventory.View",
        UserNoticeType.RecurringDue => "Recurring.View",
        UserNoticeType.LoanDue => "Accounting.ViewAccounts",
        UserNoticeType.ExpenseDue => "Expense.List",
        UserNoticeType.EmiDue => "Sales.List",
        UserNoticeType.AppointmentToday => "Service.View",
        UserNoticeType.CustomReminder => "Notification.View",
        _ => null
    };

    /// <summary>Every permission under which a notice of this type may be seen in the bell. Most
    /// need one; <see cref="UserNoticeType.DayEndSummary"/> may be seen under any of the permissions
    /// behind its figures.</summary>
    private static string[] PermissionsFor(UserNoticeType type) => type == UserNoticeType.DayEndSummary
        ? ["Reports.View", "Cost.View", "Accounting.ViewAccounts"]
        : PermissionFor(type) is { } one ? [one] : [];

    internal async Task RunOnceAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var aegis = scope.ServiceProvider.GetRequiredService<AegisDbContext>();
        var push = scope.ServiceProvider.GetRequiredService<IPushSender>();

        // One reading of "today" for every date comparison in this pass: the business day,
        // six hours ahead of UTC, not the server's own clock.
        var today = DateOnly.FromDateTime((DateTimeOffset.UtcNow + BusinessDayOffset).DateTime);
        // The collectors run in a fixed order and all append to this one list. The custom and
        // day-end collectors also return their own results for the steps after fan-out.
        var notices = new List<BusinessNotice>();
        await AddOverdueNoticesAsync(db, today, notices, ct);
        await AddOverdueSupplierBillNoticesAsync(db, today, ct, notices);
        await CollectLowStockAsync(db, notices, ct);
        await CollectExpiryNoticesAsync(db, today, notices, ct);
        await AddRecurringNoticesAsync(db, today, notices, ct);
        await AddLoanInstallmentNoticesAsync(db, today, ct, notices);
        await CollectUpcomingExpensesAsync(today, db, ct, notices);
        await AddEmiOverdueNoticesAsync(today, db, notices, ct);
        await FireTodaysServicesAsync(today, db, ct, notices);
        var dueReminderIds = await CollectCustomRemindersAsync(db, today, notices, ct);
        var dayEnd = await FireDailyRunsAsync(db, today, ct, notices);
        // Fan-out is skipped when nothing was collected. Day-end SMS is driven by its own list, so
        // it can still go out when there are no bell notices.
        if (notices.Count > 0) await FanOutNoticesAsync(db, aegis, push, notices, today, ct);
        // The desktop edition sends no SMS. The same check gates DueReminderSmsJob below.
        if (dayEnd.Count > 0 && !scope.ServiceProvider.GetRequiredService<IEditionInfo>().IsDesktop)
            await DispatchDayEndSmsAsync(dayEnd, db, ct, scope.ServiceProvider);

        if (dueReminderIds.Count > 0)
        {
            // This update runs only after fan-out has finished, so a pass that throws earlier
            // leaves the reminders Scheduled and they are picked up again next hour. The Scheduled
            // filter means a reminder that was cancelled or already sent in the meantime is not
            // overwritten.
            await db.CustomReminders.IgnoreQueryFilters()
                .Where(r => dueReminderIds.Contains(r.Id) && r.Status == ReminderStatus.Pending)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.Status, ReminderStatus.Sent)
                    .SetProperty(r => r.SentAtUtc, DateTimeOffset.UtcNow), ct);
        }

        // OTP challenges over a day past expiry are dead rows — clear them before they
        // grow into a table on their own.
        await SweepExpiredOtpChallengesAsync(db, ct);

        // Expire purchased SMS credits whose term has lapsed.
        await scope.ServiceProvider.GetRequiredService<ISmsCreditService>().ExpireLapsedCreditsAsync(ct);

        // The desktop edition sends no SMS.
        if (!scope.ServiceProvider.GetRequiredService<IEditionInfo>().IsDesktop)
            await DueReminderSmsJob.RunAsync(_scopes, db, scope.ServiceProvider.GetRequiredService<IEntitlementService>(), _log, ct);
    }

    private static Task SweepExpiredOtpChallengesAsync(AppDbContext db, CancellationToken ct)
    {
        // Kept a day past expiry.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-1);
        // Bulk delete issued straight to the database, without loading rows or tracking entities.
        // A challenge that expired 23 hours ago survives; one that expired 25 hours ago is
        // removed.
        return db.OtpChallenges.Where(c => c.ExpiresAtUtc < cutoff).ExecuteDeleteAsync(ct);
    }

    /// <summary>The expiry as printed on a pack: month and year alone when it falls on the
    /// month's last day, the full date otherwise.</summary>
    internal static string ExpiryText(DateOnly d) =>
        d.Day == DateTime.DaysInMonth(d.Year, d.Month)
            ? $"EXP {d.Month:00}-{d.Year}"
            : $"EXP {d.Day:00}-{d.Month:00}-{d.Year}";

    /// <summary>
    /// Lower-cased type name plus the business day. For example, OverdueInvoice on 2024-03-05 gives
    /// "overdueinvoice:2024-03-05", so a key repeats across the hourly passes of the same day.
    /// </summary>
    private static string DedupeKey(UserNoticeType type, DateOnly day) =>
        $"{type}:{day:yyyy-MM-dd}".ToLowerInvariant();

    /// <summary>
    /// Empty suffix only for exactly one. Zero gets "s", giving "0 invoices".
    /// </summary>
    private static string Plural(int n) => n == 1 ? "" : "s";

    internal sealed record BusinessNotice(
        Guid BusinessId, UserNoticeType Type, string Title, string Body, string Link, string? DedupeKey = null);

    private sealed partial record PermissionIndex(Dictionary<Guid, HashSet<string>> ByUser, HashSet<Guid> Unrestricted)
    {
        /// <summary>
        /// A null permission means anyone may see the notice. Users in Unrestricted pass every
        /// check. Anyone else needs the exact permission string in their granted set, and a user
        /// with no entry is refused.
        /// </summary>
        public bool Allows(Guid userId, string? permission) =>
            permission is null
            || Unrestricted.Contains(userId)
            || (ByUser.TryGetValue(userId, out var granted) && granted.Contains(permission));
    }
}
