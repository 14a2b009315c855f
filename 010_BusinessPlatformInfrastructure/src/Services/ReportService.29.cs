using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Paperwork;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    // Instalment position per invoice and per payment allocated to it.
    private async Task<Dictionary<Guid, StatementEmi>> BuildStatementEmiAsync(Guid partyId, CancellationToken ct)
    {
        var result = new Dictionary<Guid, StatementEmi>();
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.PartyId == partyId && i.EmiMonths != null && i.Status != DocumentStatus.Cancelled)
            .Select(i => new { i.Id, Months = i.EmiMonths.Value, i.GrandTotal, i.EmiDownPayment, i.RewardRedeemed })
            .ToListAsync(ct);
        // With no instalment invoices there are no allocations to look up, so the second query is
        // skipped.
        if (sales.Count == 0)
            return result;

        var ids = sales.Select(x => x.Id).ToList();
        // Payments are ordered by date and then creation time, because the month ranges depend on
        // the order in which the running total builds up.
        var allocations = await (from a in _db.PaymentAllocations.AsNoTracking()
                                 join p in _db.Payments.AsNoTracking() on a.PaymentId equals p.Id
                                 where a.TargetType == AllocationTargetType.SalesInvoice
                                    && ids.Contains(a.TargetDocumentId)
                                    && p.Status != DocumentStatus.Cancelled
                                    && p.Direction == PaymentDirection.Inbound
                                 orderby p.Date, p.CreatedAtUtc
                                 select new { a.TargetDocumentId, a.PaymentId, a.AllocatedAmount }
            ).ToListAsync(ct);

        foreach (var sale in sales)
        {
            // Each invoice starts with its month count and no covered range; payments are added
            // under their own ids below.
            result[sale.Id] = new StatementEmi(sale.Months, false, 0, 0);
            // Redeemed reward reduces the down payment the customer pays in money, and the result
            // is floored at zero so a reward larger than the down payment never makes it negative.
            var downPayment = Math.Max(0m, sale.EmiDownPayment - sale.RewardRedeemed);
            // The instalment is floored at one cent so the month arithmetic below never divides by
            // zero or by a negative amount when the down payment covers the whole total.
            var instalment = Math.Max(0.01m, (sale.GrandTotal - sale.EmiDownPayment) / sale.Months);
            var paid = 0m;
            foreach (var allocation in allocations.Where(x => x.TargetDocumentId == sale.Id))
            {
                var before = paid;
                paid += allocation.AllocatedAmount;
                // Invoice and payment ids share one dictionary, and a payment split across several
                // invoices keeps only the first position computed for it. The running total still
                // includes that allocation, so later months on this invoice stay correct.
                if (result.ContainsKey(allocation.PaymentId))
                    continue;
                // A payment is treated as down payment only while the running total stays within
                // the down payment, with half a cent of tolerance for rounding. A payment that
                // crosses the down payment is reported by month range instead.
                if (paid <= downPayment + 0.005m)
                {
                    result[allocation.PaymentId] = new StatementEmi(sale.Months, true, 0, 0);
                }
                else
                {
                    // The first month counts from the amount already paid past the down payment;
                    // the 0.0001 nudge keeps a payment that starts exactly on an instalment
                    // boundary in the next month. With an instalment of 100 and 200 already past
                    // the down payment, the floor is 2, so this payment starts at month 3.
                    var firstMonth = (int)Math.Floor(Math.Max(0m, before - downPayment) / instalment + 0.0001m) + 1;
                    // The last month rounds up, so a partly covered month counts as covered; the
                    // 0.0001 nudge stops an exact multiple from spilling into the next month. At
                    // 250 paid past the down payment and an instalment of 100, the ceiling gives
                    // month 3.
                    var lastMonth = (int)Math.Ceiling((paid - downPayment) / instalment - 0.0001m);
                    result[allocation.PaymentId] = new StatementEmi(sale.Months, false,
                        Math.Clamp(firstMonth, 1, sale.Months), Math.Clamp(lastMonth, 1, sale.Months));
                }
            }
        }
        return result;
    }

    public async Task<ExpiryReport> ExpiryReportAsync(int? days, Guid? warehouseId, CancellationToken ct = default)
    {
        // A missing, zero or negative window falls back to 90 days.
        var n = days is > 0 ? days.Value : 90;
        var companyNow = await PeriodService.EffectiveNowAsync(_db, ct);
        // The cutoff is inclusive and counts from the company's effective date, not the server
        // clock, so batches that have already expired are still listed.
        var cutoff = companyNow.Date.AddDays(n);

        // Standard stock only.
        var rows = await (from b in _db.StockBatches.AsNoTracking()
                          where b.BatchType == StockBatchType.Standard
                             && b.Sku != null
                             && b.ExpiresOn != null
                             && b.Quantity > 0m
                             && b.ExpiresOn <= cutoff
                             && (warehouseId == null || b.WarehouseId == warehouseId)
                          join act in _db.StockMovements.AsNoTracking()
                              on b.CurrentMovementId equals act.Id
                          join sk in _db.Skus.AsNoTracking() on b.SkuId equals sk.Id
                          join pr in _db.Products.AsNoTracking() on sk.ProductId equals pr.Id
                          join wh in _db.Warehouses.AsNoTracking() on b.WarehouseId equals wh.Id
                          orderby b.ExpiresOn, pr.Name, sk.Name
                          select new
                          {
                              b.Id, b.SkuId, SkuName = sk.Name, ProductName = pr.Name, b.BatchCode, b.WarehouseId,
                              WarehouseCode = wh.Code, WarehouseName = wh.Name, b.ExpiresOn, b.Quantity, b.UnitCost,
                              act.SourceId, AcquiredAt = act.CreatedAtUtc
                          }
            ).ToListAsync(ct);

        var sourceIds = rows.Select(r => r.SourceId).Distinct().ToList();
        var suppliersById = await _db.Parties.AsNoTracking()
            .Where(p => sourceIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(ct);
        var suppliers = suppliersById.ToDictionary(x => x.Id, x => x.Name);

        var expired = companyNow.Date;
        var list = rows.Select(r => new ExpiryRow(
            r.Id, r.SkuId, r.SkuName, r.ProductName,
            r.BatchCode, r.WarehouseId, r.WarehouseCode, r.WarehouseName,
            r.ExpiresOn!.Value,
            (r.ExpiresOn!.Value.DayNumber - expired.DayNumber),
            r.Quantity, r.Quantity * r.UnitCost,
            r.SourceId, suppliers.TryGetValue(r.SourceId, out var sn) ? sn : "",
            DateOnly.FromDateTime(r.AcquiredAt.UtcDateTime))).ToList();

        return new ExpiryReport(n, list, list.Sum(r => r.Quantity), list.Sum(r => r.Value));
    }

    public async Task<GeneralLedgerReport> GeneralLedgerAsync(Guid accountId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var a = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new ValidationException("invalid_account", "This ledger account does not exist.");

        // Debit-positive balance through a date (zero when nothing is posted).
        async Task<decimal> BalanceThrough(DateOnly d)
        {
            // An account with no lines through the date is summed over a single zero, so the
            // balance comes out as 0 rather than an empty sum.
            var xs = await _db.JournalLines.AsNoTracking().CountAsync(l => l.AccountId == accountId && l.EntryDate <= d, ct) == 0
                ? new[] { 0m }
                : await _db.JournalLines.AsNoTracking().Where(l => l.AccountId == accountId && l.EntryDate <= d)
                    .Select(l => l.Debit - l.Credit).ToArrayAsync(ct);
            // Lines are stored as debit minus credit; for accounts whose normal balance is not ±1
            // the sign is flipped.
            return Math.Round(Math.Abs(a.NormalBalance) == 1 ? xs.Sum() : -xs.Sum(), 2);
        }
        // The opening balance covers everything up to the day before the range starts, so a line
        // dated on the start date is counted only once, as a period line.
        var opening = await BalanceThrough(from.AddDays(-1));

        var lines = await (from l in _db.JournalLines.AsNoTracking()
                           where l.AccountId == accountId && l.EntryDate >= @from && l.EntryDate <= to
                           join e in _db.JournalEntries.AsNoTracking() on l.EntryId equals e.Id
                           orderby l.EntryDate, e.ReferenceNumber, l.LineNo
                           select new
                           {
                               l.EntryId, Date = l.EntryDate, Type = e.EntryType, e.Narration, l.Debit, l.Credit,
                               e.SourceType, e.SourceId
                           }
            ).ToListAsync(ct);

        // Settlement entries: the opposite account on each entry.
        var settlementIds = lines
            .Where(l => l.Type == "SETTLEMENT")
            .Select(l => l.EntryId).ToHashSet();
        // For each settlement entry, the first line on another account stands for the counterpart;
        // entries with several other lines show just one of them.
        var partnerByEntry = settlementIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : (await _db.JournalLines.AsNoTracking()
                .Where(l => settlementIds.Contains(l.EntryId) && l.AccountId != accountId)
                .Select(l => new { l.EntryId, l.AccountId })
                .ToListAsync(ct))
                .GroupBy(x => x.EntryId)
                .ToDictionary(g => g.Key, g => g.First().AccountId);

        // A settlement's voucher number comes from at most one linked party movement whose
        // instrument starts with "BNK-", and it is null when there is none.
        var vNo = settlementIds.Count == 0
            ? new Dictionary<Guid, string?>()
            : (await (from e in _db.JournalEntries.AsNoTracking()
                      where settlementIds.Contains(e.Id)
                      from m in _db.PartyAccountMovements.AsNoTracking()
                          .Where(m => m.InstrumentNo != null && m.InstrumentNo.StartsWith("BNK-") && m.GroupId == e.Id)
                          .Take(1)
                          .DefaultIfEmpty()
                      select new { e.Id, InstrumentNo = m != null ? m.InstrumentNo : null }
                ).ToListAsync(ct))
                .ToDictionary(x => x.Id, x => x.InstrumentNo);

        var voucherHouse = vNo.Values.Where(v => v != null).Select(v => v!).Distinct().ToHashSet();
        var againstByBill = voucherHouse.Count == 0
            ? new Dictionary<string, string>()
            : (await _db.PartyAccountMovements.AsNoTracking()
                .Where(m => m.InstrumentNo != null && voucherHouse.Contains(m.InstrumentNo))
                .Select(a => new { a.InstrumentNo, a.Instrument })
                .ToListAsync(ct))
                .Where(x => x.InstrumentNo != null && x.Instrument != null)
                .ToDictionary(x => x.InstrumentNo!, x => x.Instrument!);

        var pippIds = lines.Where(l => l.Type == "PRODUCT_INVOICE_POST").Select(l => l.EntryId).ToHashSet();
        var registerNo = pippIds.Count == 0
            ? new Dictionary<Guid, string?>()
            : (await (from d in _db.PaperDocuments.AsNoTracking()
                      where pippIds.Contains(d.PostedEntryId!.Value)
                      from f in _db.PaperFormBooks.AsNoTracking()
                          .Where(f => f.DocumentId == d.Id && f.Status == PaperFormBookStatus.RESERVED)
                          .OrderBy(f => f.FormNumber)
                          .Take(1)
                          .DefaultIfEmpty()
                      select new { EntryId = d.PostedEntryId!.Value, FormNumber = f != null ? f.FormNumber : null }
                ).ToListAsync(ct))
                .ToDictionary(x => x.EntryId, x => x.FormNumber);

        string? ChequeSuffix(Guid entryId)
        {
            var v = vNo.GetValueOrDefault(entryId);
            // The instrument text is added only when the voucher number resolves to a known
            // instrument; otherwise the default-bank suffix below is tried.
            return v != null && againstByBill.TryGetValue(v, out var inst) ? $" ({inst})" : null;
        }
        // Names are looked up in the cached masters first, then own profiles, then parties, and if
        // all fail the first eight characters of the id are used.
        string MasterName(Guid id) =>
            _masters.GetValueOrDefault(id)
            ?? _db.OwnProfiles.AsNoTracking().Where(p => p.Id == id).Select(p => p.Name).FirstOrDefault()
            ?? _db.Parties.AsNoTracking().Where(p => p.Id == id).Select(p => p.Name).FirstOrDefault()
            ?? id.ToString()[..8];

        var partnerIds = partnerByEntry.Values.Distinct().ToList();
        var partnerName = partnerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Accounts.AsNoTracking().Where(p => partnerIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var defaultBankNos = vNo
            .Where(x => x.Value != null && x.Value!.StartsWith("BNK-"))
            .Select(x => x.Value!).Distinct().ToList();
        var bankPrefixByUser = defaultBankNos.Count == 0
            ? new Dictionary<Guid, string?>()
            : (await _db.PartyAccountMovements.AsNoTracking()
                .Where(m => m.InstrumentNo != null && defaultBankNos.Contains(m.InstrumentNo)
                    && m.TransactionType == PartyAccountMovementType.OPENING)
                .Select(o => new { UserId = o.CreatedByUserId!.Value, o.InstrumentNo, o.AccountBankPrefix })
                .ToListAsync(ct))
                .ToDictionary(x => x.UserId, x => x.InstrumentNo, null);
        var warehouseRaw = await _db.Warehouses.AsNoTracking()
            .Select(w => new { w.Code, w.VoucherPrefix, w.StockPoint })
            .ToListAsync(ct);
        var warehousePrefix = warehouseRaw.ToDictionary(x => x.Code, x => x.VoucherPrefix, null);

        string? DefaultBankSuffix(Guid entryId)
        {
            var v = vNo.GetValueOrDefault(entryId);
            // The default-bank suffix needs a "BNK-" voucher found among the opening movements and
            // an entry listed in the default-bank set.
            if (v == null || !v.StartsWith("BNK-")
                || !defaultBankNos.Contains(v)
                || !_defaultBankUsers.Contains(entryId))
                return null;
            var stock = bankPrefixByUser.GetValueOrDefault(entryId);
            var warehouse = warehousePrefix.GetValueOrDefault(v.Split('-')[1]);
            // The voucher is split on '-', with the second part as the warehouse code and the
            // third as the number. The prefix comes from the opening movement, then the warehouse,
            // then "BNK".
            return $" ({(stock ?? warehouse ?? "BNK")}/{v.Split('-')[2]})";
        }

        var running = opening;
        // The first row carries the opening balance dated the day before the range, with zero
        // debit and credit, so the running column continues from it.
        var items = new List<LedgerLine> {
            new(from.AddDays(-1), "", "GENERAL_JOURNAL_ENTRY", DocumentNoFromEntry(a.Code, "GENERAL_JOURNAL_ENTRY"), null, "", "", "", "Opening balance", 0, 0, opening) };
        items.AddRange(lines.Select(l => {
            // Each line is rounded before it is added, so the running balance is the opening plus
            // the sum of the rounded line amounts.
            running += Math.Round(l.Debit - l.Credit, 2);
            var particulars = l.Narration;
            // The register form number is appended only when it yields a different document number
            // from the one already shown for this line.
            if (l.Type == "PRODUCT_INVOICE_POST"
                && registerNo.TryGetValue(l.EntryId, out var reg)
                && reg != null
                && DocumentNoFromEntry(reg, "GENERAL_JOURNAL_ENTRY") != DocumentNoFromEntry(a.Code, l.Type))
                particulars = $"{particulars} [Srl. No. — {reg}]";
            if (l.Type == "SETTLEMENT") {
                var voucher = vNo.GetValueOrDefault(l.EntryId);
                var base_ = voucher == null ? "PAID/RECEIVED AMOUNT"
                    : "PAID/RECEIVED AMOUNT AGAINST " + DocumentNoFromEntry(voucher, "SETTLEMENT");
                particulars = base_ + (ChequeSuffix(l.EntryId) ?? DefaultBankSuffix(l.EntryId) ?? "");
                // The counterpart name is added only when it is a different account; an unknown
                // account shows the first eight characters of its id.
                if (partnerByEntry.TryGetValue(l.EntryId, out var partner) && !partner.Equals(accountId))
                    particulars = $"{particulars} ({partnerName.GetValueOrDefault(partner) ?? partner.ToString()[..8]})";
            }
            var (c, n, _) = BuildLedgerMasters();
            var (cA, nA, aA) = AllocationTargetMasters();
            return new LedgerLine(
                l.Date,
                VoucherRefFromEntry(a.Code, l.Type, l.Date, DocumentNoFromEntry(a.Code, l.Type)),
                l.Type,
                DocumentNoFromEntry(a.Code, l.Type),
                l.SourceType,
                l.SourceId?.ToString() ?? "",
                c.TryGetValue(l.Type, out var code) ? code.ToString() : "",
                n.TryGetValue(l.Type, out var name) ? name : l.Type,
                particulars + AllocationSuffix(l.SourceType, l.SourceId, MasterName, cA, nA, aA),
                Math.Round(l.Debit, 2),
                Math.Round(l.Credit, 2),
                running);
        }));

        return new GeneralLedgerReport(a.Id, a.Code, a.Name, from, to, opening, items);
    }
}
