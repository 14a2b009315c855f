using BusinessPlatform.Application;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesReturnService : ISalesReturnService
{
    /// <summary>Recorded COGS over the invoice's serial records for the lines. Named
    /// serials resolve exactly (all on the invoice via one flat query); an unnamed return
    /// is allowed only when it restocks EVERY serial the invoice sold. Null ⇒ not enough
    /// saved serial detail to price safely.</summary>
    private async Task<decimal?> SerialRestockCostAsync(
        Guid invoiceId, Guid productId, Guid? variantId, List<string> named,
        decimal qtyBase, CancellationToken ct)
    {
        // One flat query, then the serials are matched in memory.
        decimal units = Math.Floor(qtyBase);
        // A fractional quantity such as 2.5 gives null, as does anything under 1.
        if (units < 1m || Math.Abs(units - qtyBase) > 0.000001m) return null;  // serial ⇒ whole units

        var sold = await _db.ProductSerials.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId && x.Status == SerialStatus.Sold
                && x.ProductId == productId && (x.VariantId == variantId || x.VariantId == null))
            .ToListAsync(ct);

        List<ProductSerial> back;
        if (named.Count > 0)
        {
            if (named.Count != (int)units) return null;
            // Duplicate names collapse to one key after normalising, so the count check below
            // fails and the method returns null.
            var keys = named.Select(SerialLedger.Norm).ToHashSet(StringComparer.Ordinal);
            back = sold.Where(x => keys.Contains(SerialLedger.Norm(x.Serial))).ToList();
            // Every named serial must match a sold serial on this invoice. Any unknown name means
            // nothing gets priced.
            if (back.Count != named.Count) return null;
        }
        else
        {
            if (sold.Count != (int)units) return null;   // must restock every serial sold
            back = sold;
        }
        if (back.Count == 0 || back.Any(r => r.UnitCost is null || r.SalesInvoiceLineId is null)) return null;

        // The check covers every serial on the invoice lines these serials came from, not just the
        // ones coming back.
        var lineIds = back.Select(r => r.SalesInvoiceLineId!.Value).Distinct().ToList();
        var lineRows = await _db.ProductSerials.AsNoTracking()
            .Where(x => x.SalesInvoiceLineId != null && lineIds.Contains(x.SalesInvoiceLineId.Value)).ToListAsync(ct);
        if (lineRows.Any(r => r.UnitCost is null)) return null;     // any uncosted ⇒ reconcile (safe)
        decimal invoiceTotal = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => lineIds.Contains(l.Id)).SumAsync(l => l.CogsAmount, ct);
        decimal soldTotal = lineRows.Sum(r => r.UnitCost!.Value);
        // Example: two lines with CogsAmount totalling 100.00 and serial costs 40 + 60 tie, so
        // pricing goes ahead. A gap over one cent gives null.
        if (Math.Abs(invoiceTotal - soldTotal) > 0.01m) return null;   // provable: serials must tie to CogsAmount
        // The result is a per-unit average. Example: returning serials costed 40 and 60 for 2
        // units gives 50.
        return back.Sum(r => r.UnitCost!.Value) / units;
    }

    private async Task<Guid> AccountByCodeAsync(string code, CancellationToken ct) =>
        await _db.Accounts.Where(a => a.Code == code).Select(a => a.Id).FirstOrDefaultAsync(ct)
        is var id && id != Guid.Empty ? id : throw new InvalidOperationException($"Account '{code}' is not provisioned.");

    private async Task<Result<SalesReturnDto>> ReplayAsync(Guid id, CancellationToken ct)
    {
        // FirstAsync throws when the id has no stored return.
        var r = await _db.SalesReturns.AsNoTracking().FirstAsync(x => x.Id == id, ct);
        // A missing party gives an empty name instead of failing the replay.
        var party = await _db.Parties.AsNoTracking().Where(p => p.Id == r.PartyId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? string.Empty;
        return Result.Success(new SalesReturnDto(    // replay resets the transient per-line settlement breakdown
            r.Id, r.Number, r.PartyId, party, r.Date, r.SubTotal, r.TaxTotal, r.GrandTotal, r.CogsTotal,
            r.CreditNoteTotal, r.CashRefunded, r.RewardRestored,
            ReturnBreakdown.CustomerCredit(r.GrandTotal, r.CreditNoteTotal, r.CashRefunded, r.RewardRestored),
            0m, 0m, 0m, 0m, DocumentStatus.Confirmed));
    }

    /// <summary>Groups the taken layers per (batch, receipt bucket) and attaches what comes
    /// back to each; the result runs in the reverse of expiry-first order (layers without
    /// an expiry first, then latest expiry, latest receipt, batch).</summary>
    private static List<ReturnLot> ReturnLots(
        IEnumerable<(string Batch, DateOnly On, DateOnly? Expiry, decimal Qty, decimal Cost)> taken,
        IEnumerable<(string Batch, DateOnly On, decimal Qty, decimal Cost)> back)
    {
        // This is materialised once because it is scanned again for every group.
        var backList = back.ToList();
        return taken
            .GroupBy(t => (t.Batch, sns: sns(t.Batch, t.On)))    // unbatched layers share one bucket
            .Select(g => (g.Key.Batch, On: g.Max(x => x.On), Expiry: g.Min(x => x.Expiry), Qty: g.Sum(x => x.Qty), Cost: g.Sum(x => x.Cost), g.Key.sns))
            .OrderBy(t => !t.Expiry.HasValue).ThenBy(t => t.Expiry).ThenBy(t => t.On).ThenBy(t => t.Batch, StringComparer.Ordinal)
            .Reverse()
            .Select(t => { var b = backList.Where(x => x.Batch == t.Batch && sns(x.Batch, x.On) == t.sns).ToList();
                return new ReturnLot(t.Batch, t.On, t.Expiry, t.Qty, t.Cost, b.Sum(x => x.Qty), b.Sum(x => x.Cost)); })
            .ToList();
    }
    /// <summary>
    /// An empty batch maps every date to MinValue, so all unbatched layers fall into one group.
    /// Batched layers are keyed by their receipt date.
    /// </summary>
    internal static DateOnly sns(string batch, DateOnly on) => batch.Length == 0 ? DateOnly.MinValue : on;
    private sealed class ReturnLot    // tuples can't be mutated in place
    {
        public ReturnLot(string batchNo, DateOnly receivedOn, DateOnly? expiryDate, decimal qty, decimal cost, decimal backQty, decimal backCost)
        { BatchNo = batchNo; ReceivedOn = receivedOn; ExpiryDate = expiryDate; Qty = qty; Cost = cost; BackQty = backQty; BackCost = backCost; }
        public string BatchNo { get; }
        public DateOnly ReceivedOn { get; }
        public DateOnly? ExpiryDate { get; }
        public decimal Qty { get; }
        public decimal Cost { get; }
        /// <summary>
        /// BackQty and BackCost are settable, so the returned amounts can be adjusted after
        /// construction.
        /// </summary>
        public decimal BackQty { get; set; }
        public decimal BackCost { get; set; }
    }
}
