/*
 * Computes platform-wide insight figures: a business summary and growth data, each cached for two
 * minutes, plus income totals and breakdowns built from payment rows. Licence rows are mapped into
 * the same PaymentRow shape as other payments, so Totals and Breakdown treat both kinds alike.
 * Totals and Breakdown round money to two decimals and percentages to one. Helpers count trading
 * businesses, compute a renewal rate and classify business size.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly IUserDirectory _directory;
    private readonly IPlatformAdminService _subscriptions;
    private readonly IPlatformOutreachService _outreach;

    private const int ActivityWindowDays = 90;
    private const int UserMatchLimit = 50;
    private const int LapsedListLimit = 50;
    private const string GrowthCacheKey = "platform:growth";

    public PlatformInsightsService(
        AppDbContext db,
        ICacheService cache,
        IUserDirectory directory,
        IPlatformAdminService subscriptions,
        IPlatformOutreachService outreach)
    {
        _db = db;
        _cache = cache;
        _directory = directory;
        _subscriptions = subscriptions;
        _outreach = outreach;
    }

    /// <summary>
    /// Licence rows carry zero credit and wallet, so they add only Amount and Discount to gross.
    /// The method match is case-sensitive: only exactly "bkash" or "nagad" map to their manual
    /// providers, and any other string maps to Other.
    /// </summary>
    private static PaymentRow LicenceRow(LicenceMoney.Row r) => new(
        r.At, r.Amount, r.Discount, 0m, 0m,
        r.Method switch
        {
            "bkash" => SubscriptionPaymentProvider.BkashManual,
            "nagad" => SubscriptionPaymentProvider.NagadManual,
            _ => SubscriptionPaymentProvider.Other,
        }, LifetimePlanKey, "Lifetime", r.IsSale);

    /// <summary>
    /// Fixed plan id given to every row that LicenceRow builds, so all licence rows share one plan
    /// id.
    /// </summary>
    private static readonly Guid LifetimePlanKey = new("00000000-0000-0000-0000-00000000117e");

    /// <summary>
    /// Collected sums every row, but Payments counts only rows with IsSale set. The average payment
    /// therefore divides by sales only.
    /// </summary>
    private static IncomeTotalsDto Totals(IReadOnlyList<PaymentRow> rows, decimal commission)
        => Build(rows.Sum(r => r.Amount), rows.Sum(r => r.Discount), rows.Sum(r => r.Credit),
            rows.Sum(r => r.Wallet), commission, rows.Count(r => r.IsSale));

    private static IncomeTotalsDto Build(decimal collected, decimal discount, decimal credit, decimal wallet,
        decimal commission, int count)
    {
        // Commission is taken only from collected, while gross adds discount, credit and wallet
        // back on. Example: collected 900, discount 100 and commission 90 give gross 1000, net 810
        // and margin 90.0.
        var net = collected - commission;
        return new IncomeTotalsDto(
            Gross: Round(collected + discount + credit + wallet),
            Discount: Round(discount),
            Credit: Round(credit),
            Wallet: Round(wallet),
            Collected: Round(collected),
            Commission: Round(commission),
            Net: Round(net),
            NetMarginPercent: collected == 0 ? 0m : Math.Round(net * 100m / collected, 1),
            Payments: count,
            AveragePayment: count == 0 ? 0m : Round(collected / count));
    }

    /// <summary>
    /// Each group's label comes from its first row. Its share is the unrounded group amount over
    /// the overall amount, rounded to one decimal, or zero when the overall amount is zero. Groups
    /// are ordered by collected amount, highest first.
    /// </summary>
    private static IReadOnlyList<IncomeBreakdownRowDto> Breakdown(
        IReadOnlyList<PaymentRow> rows, Func<PaymentRow, string> key, Func<PaymentRow, string> label)
    {
        var total = rows.Sum(r => r.Amount);
        return rows.GroupBy(key)
            .Select(g => new IncomeBreakdownRowDto(g.Key, label(g.First()),
                Round(g.Sum(r => r.Amount)), Round(g.Sum(r => r.Discount)), g.Count(),
                total == 0 ? 0m : Math.Round(g.Sum(r => r.Amount) * 100m / total, 1)))
            .OrderByDescending(r => r.Collected)
            .ToList();
    }

    private static readonly TimeSpan SummaryTtl = TimeSpan.FromMinutes(2);

    private const string SummaryCacheKey = "platform:businesses:summary";

    /// <summary>
    /// The loader runs only on a cache miss, so figures can be up to two minutes old.
    /// </summary>
    public Task<PlatformBusinessSummaryDto> GetBusinessSummaryAsync(CancellationToken ct)
        => _cache.GetOrSetAsync(SummaryCacheKey, SummaryTtl, LoadBusinessSummaryAsync, ct);

    /// <summary>
    /// Query filters are ignored, so invoices of every business count except demo ones. A business
    /// with several qualifying invoices counts once.
    /// </summary>
    private Task<int> TradingCountAsync(DateOnly since, CancellationToken ct)
    {
        var demoBusinesses = DemoAccounts.BusinessIds(_db);
        return _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.Status != DocumentStatus.Cancelled && i.Date >= since && !demoBusinesses.Contains(i.BusinessId))
            .Select(i => i.BusinessId).Distinct().CountAsync(ct);
    }

    /// <summary>
    /// Returns null when every value is null, empty or whitespace.
    /// </summary>
    private static string? Coalesce(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    internal static decimal RenewalRate(int renewed, int lapsed)
    {
        if (renewed + lapsed == 0) return 0m;
        // Example: 2 renewed and 1 lapsed gives 66.7. A midpoint goes away from zero.
        return Math.Round((decimal)renewed * 100m / (renewed + lapsed), 1, MidpointRounding.AwayFromZero);
    }

    private const decimal LargeMonthlySales = 1_000_000m;
    private const decimal MediumMonthlySales = 200_000m;

    /// <summary>
    /// Example: 900,000 in the window is 300,000 monthly, which is medium.
    /// </summary>
    private static string SizeOf(decimal windowSales)
    {
        var monthly = MonthlyOf(windowSales);
        if (monthly >= LargeMonthlySales) return "large";
        if (monthly >= MediumMonthlySales) return "medium";
        return "small";
    }

    /// <summary>
    /// Treats the sales window as three months.
    /// </summary>
    private static decimal MonthlyOf(decimal windowSales) => windowSales / 3m;

    public Task<PlatformGrowthDto> GetGrowthAsync(CancellationToken ct)
        => _cache.GetOrSetAsync(GrowthCacheKey, SummaryTtl, LoadGrowthAsync, ct);

    /// <summary>
    /// Takes the currency of the plan with the lowest DisplayOrder, or "BDT" when there is no plan
    /// or its code is null.
    /// </summary>
    private async Task<string> CurrencyAsync(CancellationToken ct)
        => await _db.Plans.AsNoTracking()
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.CurrencyCode)
            .FirstOrDefaultAsync(ct) ?? "BDT";

    /// <summary>
    /// Uses default banker's rounding, so 2.345 becomes 2.34, unlike the away-from-zero rounding in
    /// RenewalRate.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2);

    /// <summary>
    /// Rows with IsSale false still add to the money sums but not to payment counts.
    /// </summary>
    private sealed record PaymentRow(
        DateTimeOffset ReviewedAtUtc,
        decimal Amount,
        decimal Discount,
        decimal Credit,
        decimal Wallet,
        SubscriptionPaymentProvider Provider,
        Guid PlanId,
        string PlanName,
        bool IsSale = true);

    private sealed partial record BusinessRow(
        Guid Id,
        string Name,
        string LegalName,
        BusinessType Type,
        bool IsActive,
        string Phone,
        string Email,
        string AddressLine,
        string City,
        string CountryCode,
        string CurrencyCode,
        string TaxRegistrationNo,
        string LogoUrl,
        DateTimeOffset CreatedAtUtc);
}
