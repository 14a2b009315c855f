/*
 * Assembles the super-admin SMS gateway status by combining stored settings, the provider balance
 * and platform-wide aggregates over notification logs, top-up orders, wallets and credit expiry
 * entries. Every query is awaited in turn on the shared _db context before the next starts.
 * DailySeriesAsync, TopBusinessesAsync and GetEconomicsAsync supply the daily series, the business
 * ranking and the economics block. Everything ends up in one SmsGatewayStatusDto, with missing
 * aggregate rows reported as zeros.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SmsAdminService : ISmsAdminService
{
    public async Task<SmsGatewayStatusDto> GetStatusAsync(CancellationToken ct)
    {
        var settings = await ReadSettingsAsync(ct);
        var balance = await _gateway.GetProviderBalanceAsync(ct);

        // The same instant is reused for the month boundary, the wallet expiry check and the
        // economics call, so these parts cannot straddle a moment that falls between separate
        // clock reads.
        var now = DateTimeOffset.UtcNow;
        // Both boundaries are taken in the platform clock's offset and then converted to UTC to
        // compare with CreatedAtUtc. An offset of +06:00 would turn local midnight into 18:00 UTC
        // of the previous day.
        var monthStart = PlatformClock.MonthStart(now).ToUniversalTime();
        var todayStart = new DateTimeOffset(PlatformClock.Today(), TimeOnly.MinValue, PlatformClock.Offset).ToUniversalTime();

        // Message logs are tenant-scoped; this page is super-admin, so we ignore
        // the query filter and aggregate platform-wide.
        var messageStats = await _db.NotificationLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(l => (int)l.Channel == (int)NotificationChannel.Sms && l.CreatedAtUtc >= monthStart)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                MonthMessages = g.Count(),
                MonthCredits = g.Sum(x => x.Credits),
                MonthFailed = g.Count(x => (int)x.Status == (int)NotificationStatus.Failed),
                TodayMessages = g.Count(x => x.CreatedAtUtc >= todayStart),
                TodayCredits = g.Sum(x => x.CreatedAtUtc >= todayStart ? x.Credits : 0),
                TodayFailed = g.Count(x => x.CreatedAtUtc >= todayStart && (int)x.Status == (int)NotificationStatus.Failed)
            })
            .SingleOrDefaultAsync(ct);

        // Only orders still in Submitted verification status are counted as pending top-ups.
        var pendingOrders = await _db.SmsTopUpOrders.AsNoTracking()
            .CountAsync(o => (int)o.Status == (int)PaymentVerificationStatus.Submitted, ct);

        var dailySeries = await DailySeriesAsync(now, ct);
        var topBusinesses = await TopBusinessesAsync(monthStart, ct);

        // Counts purchased credits left in wallets that either never expire or expire after now.
        // The nullable cast makes SumAsync yield null when no wallet matches, and that null
        // becomes 0.
        var campaignCredits = await _db.SmsWallets.AsNoTracking()
            .Where(w => w.PurchasedExpiresAtUtc == null || w.PurchasedExpiresAtUtc > now)
            .SumAsync(w => (int?)w.PurchasedRemaining, ct) ?? 0;

        // Credit entries are read with IgnoreQueryFilters, so this total covers every tenant.
        // Expiry entries are stored as negative credits, and the negation reports them as
        // positive consumption. Month counts only entries dated from monthStart.
        var systemUsage = await _db.SmsCreditEntries.IgnoreQueryFilters().AsNoTracking()
            .Where(e => (int)e.Kind == (int)SmsCreditKind.Expiry)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                All = -g.Sum(e => e.Credits),
                Month = -g.Sum(e => e.CreatedAtUtc >= monthStart ? e.Credits : 0)
            })
            .SingleOrDefaultAsync(ct);

        // SingleOrDefaultAsync returns null when the single group has no rows, so the
        // null-conditional defaults report zero usage and zero expiry. Economics is awaited last
        // and reuses the same now, monthStart, balance and rate.
        return new SmsGatewayStatusDto(
            Provider: _gateway.ProviderName,
            Configured: _gateway.IsConfigured,
            SenderId: _gateway.SenderId,
            DryRun: _options.DryRun,
            balance,
            DefaultRate: settings.Rate,
            CurrencyCode: "BDT",
            LowBalanceThreshold: settings.Threshold,
            MinTopUpCredits: settings.MinTopUp,
            PurchaseValidityDays: settings.ValidityDays,
            Today: new SmsUsageDto(messageStats?.TodayMessages ?? 0, messageStats?.TodayCredits ?? 0,
                messageStats?.TodayFailed ?? 0),
            ThisMonth: new SmsUsageDto(messageStats?.MonthMessages ?? 0, messageStats?.MonthCredits ?? 0,
                messageStats?.MonthFailed ?? 0),
            PendingTopUps: pendingOrders,
            Daily: dailySeries,
            TopBusinesses: topBusinesses,
            OutstandingCredits: campaignCredits,
            PurchaseValidityTiers: settings.ValidityTiers,
            ExpiredThisMonth: systemUsage?.Month ?? 0,
            ExpiredAllTime: systemUsage?.All ?? 0,
            Economics: await GetEconomicsAsync(now, monthStart, balance, settings.Rate, ct));
    }
}
