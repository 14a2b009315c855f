using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// The Thai tax-invoice (ใบกำกับภาษี) VAT figures: the rate for each line and the tax on a sale's lines.
internal static class VatMath
{
    // The VAT rates in force for a set of products. VAT is off when the business doesn't charge it or the bill's own
    // rate is zero or less; a bill without a rate of its own uses the business's default rate. A product's tax code
    // only counts while the code is active.
    public static async Task<Rates> RatesAsync(
        AppDbContext db, BusinessSettingsDto settings, decimal? billRate, IEnumerable<Product> products, CancellationToken ct)
    {
        // A null bill rate does not match <= 0, so it falls through to the default rate.
        if (!settings.VatEnabled || billRate is <= 0) return new Rates(On: false, 0, new Dictionary<Guid, decimal>());

        var codeIds = products.Where(p => p.TaxCodeId is not null).Select(p => p.TaxCodeId!.Value).Distinct().ToList();
        var byTaxCode = codeIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : await db.TaxCodes.AsNoTracking()
                .Where(t => codeIds.Contains(t.Id) && t.IsActive)
                .ToDictionaryAsync(t => t.Id, t => t.Rate, ct);

        return new Rates(On: true, BillRate: billRate ?? settings.DefaultTaxRate, ByTaxCode: byTaxCode);
    }

    // A line's rate, read off its product's own tax code. A product with no known code falls back to the bill's rate;
    // with VAT off every line is 0.
    public sealed record Rates(bool On, decimal BillRate, IReadOnlyDictionary<Guid, decimal> ByTaxCode)
    {
        /// <summary>
        /// Inactive codes were left out of ByTaxCode, so their products fall back to the bill's
        /// rate.
        /// </summary>
        public decimal For(Product product) => On
            ? (product.TaxCodeId is { } id && ByTaxCode.TryGetValue(id, out var rate) ? rate : BillRate)
            : 0;
    }

    // The tax on each line of a sale after a reduction (a discount or a voucher, already merged). The reduction is
    // split across the rate groups in proportion to their amounts, the last group taking what is left so the shares
    // sum to the whole reduction. Each group's tax is worked out on its reduced amount at 4 d.p., then split over its
    // lines in proportion to their amounts, the last line taking the remainder. Lines at a zero rate carry no tax.
    public static decimal[] Allocate(IReadOnlyList<(decimal Amount, decimal Rate)> lines, decimal reduction, bool inclusive)
    {
        var lineTaxes = new decimal[lines.Count];
        var houseTotal = lines.Sum(l => l.Amount);
        // Guards the division by houseTotal; with no positive total every line's tax stays 0.
        if (houseTotal <= 0) return lineTaxes;
        var groups = lines.Select((l, i) => (l.Amount, l.Rate, i)).GroupBy(l => l.Rate).ToList();
        var reductionLeft = reduction;
        for (var gi = 0; gi < groups.Count; gi++)
        {
            var members = groups[gi].ToList();
            var groupAmount = members.Sum(m => m.Amount);
            // The last group takes whatever reduction is left rather than its own share, so
            // rounding never leaves a gap: a reduction of 10 over groups of 60 and 40 gives
            // 6.0000, then 4.
            var reductionForGroup = gi == groups.Count - 1
                ? reductionLeft
                : Math.Round(reduction * groupAmount / houseTotal, 4, MidpointRounding.AwayFromZero);
            reductionLeft -= reductionForGroup;
            var taxRate = groups[gi].Key / 100m;
            // Zero-rate groups still take their share of the reduction before being skipped, so
            // the shares of the taxed groups stay in proportion.
            if (taxRate <= 0 || groupAmount <= 0) continue;
            var net = groupAmount - reductionForGroup;
            // Inclusive amounts already hold the tax, so it is taken back out: net 107 at 7% gives
            // 107 − 100 = 7.
            var groupTax = inclusive
                ? Math.Round(net - net / (1 + taxRate), 4, MidpointRounding.AwayFromZero)
                : Math.Round(net * taxRate, 4, MidpointRounding.AwayFromZero);
            decimal assigned = 0;
            for (var p = 0; p < members.Count; p++)
            {
                // The last line takes the remainder so the group's line taxes add up to groupTax
                // exactly.
                var lineTax = p == members.Count - 1
                    ? groupTax - assigned
                    : Math.Round(groupTax * (members[p].Amount / groupAmount), 4, MidpointRounding.AwayFromZero);
                assigned += lineTax;
                // Write through the original index so the result lines up with the input order,
                // not the group order.
                lineTaxes[members[p].i] = lineTax;
            }
        }
        return lineTaxes;
    }
}
