/*
 * Builds the Reports module's read models. Each public method runs its own queries against the
 * database context, mostly with AsNoTracking, pulls the rows into memory, and then groups, joins
 * and shapes them into the row records its page draws. The methods share no mutable state and need
 * no call order. What they share is the context, the commission accrual service used by the
 * commission and referral reports, and helpers on this class such as UserNames, Fold, Parcels,
 * ProviderNames, FinalOwing and ProfitForRangeAsync. Several reports read the first app-settings
 * row for the display language and use Bangla when there is no row.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Entities;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The read models behind the Reports module — one query per report,
/// shaped for its page.</summary>
public sealed partial class ReportService(BusinessPlatform.Infrastructure.Data.AppDbContext db,
    ICommissionAccruals commissions) : IReportService
{
    /// <summary>Today's top-level cash/bank movements by where they went — the
    /// dashboard's "where did the money go". Smaller groups are pooled under Other.</summary>
    public async Task<DayEndCashSplit> GetDayEndCashSplitAsync(DateOnly date, CancellationToken ct)
    {
        // Reversal lines carry the same top-level account, so the swing nets out.
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.Entry.Date == date)
            .Select(l => new { l.Debit, l.Credit, l.LedgerAccount!.Code, l.LedgerAccount.Name })
            .ToListAsync(ct);
        // Groups by the first four characters of the ledger code together with the account name,
        // so two accounts with the same prefix but different names stay apart. Net is debits minus
        // credits, and groups netting to exactly zero are dropped. The rest are sorted by absolute
        // size, largest first. For example, debits of 500 and credits of 200 give a Net of 300,
        // which lands in the incoming list.
        var groups = rows
            .GroupBy(l => new { Code = l.Code[..4], l.Name })
            .Select(g => new { g.Key.Code, g.Key.Name, Net = g.Sum(l => l.Debit) - g.Sum(l => l.Credit) })
            .Where(g => g.Net != 0m)
            .OrderByDescending(g => Math.Abs(g.Net))
            .ToList();
        // A negative net is a net credit; it is flipped to a positive amount so both lists carry
        // positive figures. Each list keeps the descending-magnitude order it had above.
        var outgoing = groups.Where(g => g.Net < 0m).Select(g => new DayEndMoneyFlow(g.Code, g.Name, -g.Net)).ToList();
        // A positive net is a net debit and is used as is; groups with a net of zero were removed
        // earlier, so they are in neither list.
        var incoming = groups.Where(g => g.Net > 0m).Select(g => new DayEndMoneyFlow(g.Code, g.Name, g.Net)).ToList();
        // Each side is folded on its own, so pooling into Other happens separately for outgoing
        // and incoming. Fold receives lists that are already sorted largest first.
        return new DayEndCashSplit(Fold(outgoing), Fold(incoming));
    }

    /// <summary>End-of-day drawer counts — book balance, counted, difference,
    /// who counted, with the mismatch reason — over a date range, newest first.</summary>
    public async Task<IReadOnlyList<DayEndCountRow>> GetDayEndCountsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Maps user ids to display names; it resolves CreatedByUserId below, and a user it does
        // not know gives a null name.
        var by = await UserNames(ct);
        var lo = from;
        var hi = to;
        // This is an inner join to financial accounts, so a count whose account row is missing
        // drops out. Kind is Cash only for Cash accounts; every other account type is reported as
        // Bank. Booked is true as soon as BookedAtUtc holds any value.
        var counts = await db.DailyCashCounts.AsNoTracking()
            .Where(c => c.Date >= lo && c.Date <= hi)
            .Join(db.FinancialAccounts.AsNoTracking(), c => c.FinancialAccountId, a => a.Id,
                (c, a) => new { c.FinancialAccountId, a.Name, a.Type, c.Date, c.BookBalance, c.Expected, c.Counted, c.Difference, c.Legacy, c.ReasonCode, c.ReasonText, c.CreatedByUserId, c.BookedAtUtc, c.CreatedAtUtc })
            .Select(c => new {
                c.FinancialAccountId, c.Name, Kind = c.Type == FinancialAccountType.Cash ? CashMatchKind.Cash : CashMatchKind.Bank,
                c.Date, c.BookBalance, c.Expected, c.Counted, c.Difference, c.Legacy, c.ReasonCode, c.ReasonText, c.CreatedByUserId,
                c.CreatedAtUtc,
                Booked = c.BookedAtUtc != null
            })
            .ToListAsync(ct);
        // The sort runs in memory after the query: newest date first, then account name. A Legacy
        // row shows its stored BookBalance, any other row shows Expected. ReasonCode is rendered
        // with ToString, or null when absent.
        return counts
            .OrderByDescending(c => c.Date).ThenBy(c => c.Name)
            .Select(c => new DayEndCountRow(c.FinancialAccountId, c.Name, c.Kind.ToString(), c.Date,
                c.Legacy ? c.BookBalance : c.Expected, c.Counted, c.Difference,
                c.ReasonCode?.ToString(), c.ReasonText,
                by.GetValueOrDefault(c.CreatedByUserId), c.Booked))
            .ToList();
    }

    /// <summary>
    /// Builds the day-end checklist for a date. Each Cash account gets its own row. All Bank
    /// accounts collapse into a single row, and so do all Mfs accounts. Every row reports whether
    /// the count is present and whether it has been booked at day close.
    /// </summary>
    public async Task<DayEndCountStatus> GetDayEndCountStatusAsync(DateOnly date, CancellationToken ct)
    {
        // The checklist is one grouped account per physical holder — every
        // Bank/MFS row shares its single group, so "counted" is membership in
        // today's count set.
        var countable = new[] { FinancialAccountType.Cash, FinancialAccountType.Bank, FinancialAccountType.Mfs };
        // Only Cash, Bank and Mfs accounts are loaded; accounts of any other type never appear on
        // the checklist.
        var accounts = await db.FinancialAccounts.AsNoTracking()
            .Where(a => countable.Contains(a.Type))
            .Select(a => new { a.Id, a.Name, a.Type }).ToListAsync(ct);
        // This holds the set of account ids that have a count row on the date. Several counts for
        // one account collapse into one entry, so the checklist only asks whether a count exists,
        // not how many.
        var counted = await db.DailyCashCounts.AsNoTracking()
            .Where(c => c.Date == date)
            .Select(c => c.FinancialAccountId).ToHashSetAsync(ct);
        // Booked: the grouped account's own count was written to the books at
        // day close.
        var bookedGroups = await db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceDocumentType == JournalSource.DayClose
                        && e.Date == date
                        && e.Lines.Any(l => (l.LedgerAccount!.FinancialAccount!.Type == FinancialAccountType.Mfs
                                             || l.LedgerAccount.FinancialAccount.Type == FinancialAccountType.Bank)
                                            && l.Memo.StartsWith("Day-end group")))
            .Select(e => e.Narration).ToListAsync(ct);
        // The language picks the group labels below. Those labels also act as the search text when
        // matching day-close narrations, so booked detection for groups depends on the current
        // language.
        var lang = (await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct))?.Language ?? AppLanguage.Bangla;
        // This is true only for Bangla; any other language gets the English labels.
        var bn = lang == AppLanguage.Bangla;
        // One drawer/bank count per group — and don't let the grand Bank total
        // read as five missing counts.
        var list = new List<DayEndCountRequirement>();
        // A cash account counts as booked only when it has a count and some day-close narration
        // contains its name as a substring. The narrations come from day-close entries on the date
        // that carry a Bank or Mfs line with a "Day-end group" memo.
        foreach (var a in accounts.Where(a => a.Type == FinancialAccountType.Cash)) {
            list.Add(new DayEndCountRequirement(a.Id, a.Name, "Cash", counted.Contains(a.Id),
                counted.Contains(a.Id) && bookedGroups.Any(n => n.Contains(a.Name))));
        }
        // There are two fixed groups, Bank and Mfs, each with a label in the current language.
        // Accounts of each type are summarised into one checklist row.
        foreach (var g in new[] { (Type: FinancialAccountType.Bank, Key: "eod-bank", Label: bn ? "ব্যাংক (গ্রুপ)" : "Bank (group)"),
                                  (Type: FinancialAccountType.Mfs,  Key: "eod-mfs",  Label: bn ? "এমএফএস (গ্রুপ)" : "MFS (group)") }) {
            // Every account of the group's type on the checklist is a member of the group.
            var members = accounts.Where(a => a.Type == g.Type).ToList();
            // A type with no accounts adds no row, so a business without Mfs accounts sees no Mfs
            // line.
            if (members.Count == 0) continue;
            // Members that have no count on the date are collected as missing.
            var missing = members.Where(a => !counted.Contains(a.Id)).ToList();
            // Three-way result: true when every member is counted, null when some but not all are,
            // and false when none are. For example, three bank accounts with two counted leave one
            // missing, which gives null.
            bool? res = missing.Count == 0 ? true
                      : missing.Count < members.Count ? null : false;
            // The row uses the first member's id as its id. A partial count (null) shows as not
            // counted. Booked requires every member counted and a narration containing the
            // localized group label.
            list.Add(new DayEndCountRequirement(members[0].Id, g.Label, g.Type.ToString(), res ?? false,
                res == true && bookedGroups.Any(n => n.Contains(g.Label))));
        }
        // The language goes back with the status so the page can present it alongside the labels
        // chosen above.
        return new DayEndCountStatus(date, list, lang);
    }

    /// <summary>Who made sales — by who wrote the bills, not where the money
    /// went: bill count, gross, discounts, cash taken, returns and cancellations.</summary>
    public async Task<IReadOnlyList<DayEndSellerRow>> GetSellersAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Documents on a voided bill never happened; the grid nets them out.
        var before = db.Documents
            .Where(d => (d.Kind == DocumentKind.VoidInvoice || d.Kind == DocumentKind.VoidReceipt) && d.Date > to && d.SourceDocumentId != null)
            .Select(d => d.SourceDocumentId!.Value);

        // Loads invoices and receipts dated in the range. It leaves out any document named as the
        // source of a void invoice or void receipt dated after `to`. Each document keeps the
        // seller, due collector and creator ids that the tallies below key on.
        var documents = await db.Documents.AsNoTracking()
            .Where(d => d.Date >= from && d.Date <= to
                && (d.Kind == DocumentKind.Invoice || d.Kind == DocumentKind.Receipt)
                && !before.Contains(d.Id))
            .Select(d => new {
                d.Id, d.Kind, d.CreatedByUserId,
                d.TaxableSubTotal, d.DiscountTotal, d.TaxTotal, d.ChargesTotal, d.RoundOff, d.Void,
                d.Status, d.GrandTotal, d.PaidAmount, d.SellerEmployeeId, d.DueCollectorEmployeeId
            })
            .ToListAsync(ct);

        // These document ids bound the payment and credit-note queries, so any collection found
        // always targets a loaded document.
        var documentIds = documents.Select(d => d.Id).ToArray();
        // Only payment legs against these three allocation targets count as collections.
        var targets = new[] { AllocationTargetType.SalesInvoice, AllocationTargetType.SalesReceipt, AllocationTargetType.PurchaseReturn };

        // Payment legs in the range and credit-note applications in the range are combined into
        // one list of collections. A credit note is shaped like a leg: its Kind is Contra and its
        // number stands in the ReceiptNumber column. That keeps these rows out of the Receipt-only
        // due-collector lookup used when building the employee list.
        var cashIn2 = await db.PaymentLegs.AsNoTracking()
            .Where(l => l.Voucher.Date >= from && l.Voucher.Date <= to && targets.Contains(l.TargetType) && documentIds.Contains(l.TargetId))
            .Select(l => new { l.TargetId, l.Amount, l.Voucher.Date, l.Voucher.Kind, l.Voucher.ReceiptNumber })
            .Union(db.CreditNoteApplications.AsNoTracking()
                .Where(a => a.CreditNote.Date >= from && a.CreditNote.Date <= to && documentIds.Contains(a.InvoiceId))
                .Select(a => new { TargetId = a.InvoiceId, a.Amount, Date = a.CreditNote.Date, Kind = VoucherKind.Contra, ReceiptNumber = a.CreditNote.Number }))
            .ToListAsync(ct);

        // Extra seller assignments in the range, each with a share. Assignments whose source
        // document is voided after the range are skipped.
        var assignments = await db.SellerAssignments.AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to && !before.Contains(a.SourceDocumentId))
            .Select(a => new { a.DocumentId, a.EmployeeId, a.Share })
            .ToListAsync(ct);

        // Seller names per employee, resolved live below.
        var empIds = documents.Where(d => d.SellerEmployeeId != null).Select(d => d.SellerEmployeeId)
            .Concat(cashIn2.Where(l => l.Kind == VoucherKind.Receipt).Select(l => documents.First(d => d.Id == l.TargetId).DueCollectorEmployeeId))
            .OfType<Guid>().Concat(assignments.Select(a => a.EmployeeId)).Distinct().ToList();
        // Maps employee id to full name and linked user id. It backs both the seller key and the
        // name lookup at the end.
        var staff = await db.Employees.AsNoTracking().Where(e => empIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => (e.FullName, e.LinkedUserId), ct);
        // Builds the tally key. An employee linked to a user becomes "u:" plus the user id, so the
        // employee and their login share one tally. An employee without a link becomes "e:" plus
        // the employee id. With no employee, the bill's creator is used as "u:" plus the user id.
        string Seller(Guid? employee, Guid user)
        {
            if (employee is { } emp)
            {
                // An employee missing from staff falls through to the "e:" key, and its name later
                // resolves to a dash.
                if (staff.TryGetValue(emp, out var st) && st.LinkedUserId is { } linked) return $"u:{linked}";
                return $"e:{emp}";
            }
            return $"u:{user}";
        }

        // Tallies keyed by the "u:" or "e:" strings; each key becomes one output row.
        var acc = new Dictionary<string, SellerTally>();
        // Maps document id to seller and is used only to check that an assignment's document was
        // loaded.
        var bySeller = documents.ToDictionary(d => d.Id, d => d.SellerEmployeeId);
        // Gets or creates the tally for a key, so the first mention of a seller starts a fresh
        // tally.
        SellerTally T(string key) => acc.TryGetValue(key, out var t) ? t : acc[key] = new();

        // The whole document is credited to its primary seller, or to its creator when there is
        // none.
        foreach (var d in documents)
        {
            // The key comes from the document's seller employee, falling back to the creator user.
            var t = T(Seller(d.SellerEmployeeId, d.CreatedByUserId));
            // An invoice adds one bill, its grand total and its discount. The amount counts as
            // owed only when the invoice is not void and not pending. Any other loaded kind, a
            // receipt, adds its total to Returns.
            if (d.Kind == DocumentKind.Invoice) { t.Bills++; t.Sales += d.GrandTotal; t.Discount += d.DiscountTotal; if (!d.Void && d.Status != DocumentStatus.Pending) t.Owed += d.GrandTotal; }
            else t.Returns += d.GrandTotal;
            // A cancelled document adds its grand total to Cancelled, whether it is an invoice or
            // a receipt. It still counted as a bill and sale above.
            if (d.Status == DocumentStatus.Cancelled) t.Cancelled += d.GrandTotal;
        }
        // Assignments with an empty employee id are ignored.
        foreach (var a in assignments.Where(a => a.EmployeeId != Guid.Empty))
        {
            // An assignment whose document is not among the loaded ones is skipped.
            if (!bySeller.TryGetValue(a.DocumentId, out var persisted)) continue;
            // The assignment's document is found here; its existence was confirmed above, so First
            // always finds it.
            var d = documents.First(x => x.Id == a.DocumentId);
            // This key is always the "e:" form of the assigned employee and does not go through
            // the linked-user mapping that Seller applies.
            var t = T($"e:{a.EmployeeId}");
            // Each assignment adds a full bill to the assignee, on top of the primary seller's
            // count.
            t.Bills++;
            // Amounts are scaled by the share. For example, a grand total of 1000 with a share of
            // 0.5 adds 500.
            t.Sales += d.GrandTotal * a.Share;
            t.Discount += d.DiscountTotal * a.Share;
            // This follows the same owed rule as the primary loop: not void and not pending.
            if (!d.Void && d.Status != DocumentStatus.Pending) t.Owed += d.GrandTotal * a.Share;
            if (d.Status == DocumentStatus.Cancelled) t.Cancelled += d.GrandTotal * a.Share;
        }
        // Every collection, payment leg or credit note, is credited to one person per bill.
        foreach (var l in cashIn2)
        {
            var booked = documents.First(d => d.Id == l.TargetId);
            // The collection goes to the bill's due collector when that employee is in staff.
            // Otherwise it goes to the bill's creator user. A linked collector still maps to their
            // "u:" key.
            var who = Seller(booked.DueCollectorEmployeeId is { } ce && staff.ContainsKey(ce) ? booked.DueCollectorEmployeeId : null, booked.CreatedByUserId);
            // Only Collected grows here, so a collector with no bills gets a row with just
            // collections.
            T(who).Collected += l.Amount;
        }

        var accList = acc;
        var userNames = await UserNames(ct);
        // Turns a tally key back into a display name.
        string Name(string key)
        {
            // The two-character prefix ("u:" or "e:") is skipped and the rest is parsed as a Guid.
            var id = Guid.Parse(key.AsSpan(2));
            // A key with an empty Guid is shown with the fixed bilingual Auto label.
            if (id == Guid.Empty) return "Auto · স্বয়ংক্রিয়";
            // A user key tries the user names first, then a staff member linked to that user, then
            // a dash. A missing staff match gives a default tuple, whose null name falls to the
            // dash.
            if (key[0] == 'u')
                return userNames.TryGetValue(id, out var user) ? user
                    : staff.Values.FirstOrDefault(st => st.LinkedUserId == id).FullName ?? "—";
            return staff.TryGetValue(id, out var member) ? member.FullName : "—";
        }
        // Owed is reduced by Collected and floored at zero. For example, 800 owed and 300
        // collected leave 500, while 300 owed and 500 collected leave 0. Row order follows the
        // dictionary's insertion order.
        return accList.Select(kv => new DayEndSellerRow(kv.Key, Name(kv.Key),
                kv.Value.Bills, kv.Value.Sales, kv.Value.Discount, kv.Value.Collected,
                Math.Max(0, kv.Value.Owed - kv.Value.Collected), kv.Value.Returns, kv.Value.Cancelled, kv.Value.DueIn))
            .ToList();
    }

    /// <summary>Warranties by expiry for the register: status is computed from
    /// the period's end, "today" is the server's clock in business time.</summary>
    public async Task<IReadOnlyList<WarrantyRow>> GetWarrantiesAsync(DateOnly from, DateOnly to, Guid? customerId, CancellationToken ct)
    {
        // The parameters are copied to locals that the query below captures.
        var fromD = from;
        var toD = to;
        // Today is the UTC clock shifted by the business offset and then cut to a date. Warranty
        // status and days left are measured from this date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.Add(DateUtilities.BusinessOffset));
        // The filter is on the end date, with an optional customer filter taken from the sales
        // invoice. Party is the linked customer's full name, or else the name typed on the
        // invoice.
        var rows = await db.Warranties.AsNoTracking()
            .Where(w => w.EndDate >= fromD && w.EndDate <= toD)
            .Where(w => !customerId.HasValue || w.SalesInvoice.CustomerId == customerId.Value)
            .Select(w => new { w.Id, w.SalesInvoiceId, w.SalesInvoice.Number, Party = w.SalesInvoice.Customer != null ? w.SalesInvoice.Customer.FullName : w.SalesInvoice.CustomerName, w.Product, w.VariantId, w.Serial, w.Serial2, w.ProductId, w.Qty, w.Unit, w.Duration, w.StartDate, w.EndDate })
            .ToListAsync(ct);
        // Only warranties tied to a variant need a variant name.
        var variantIds = rows.Where(r => r.VariantId != null).Select(r => r.VariantId!.Value).Distinct().ToList();
        // The name is built as model, then " / colour" and " — size" when each is present. For
        // example, a model "X1" with colour "Red" and no size gives "X1 / Red".
        var variantNames = (await db.ProductVariants.AsNoTracking().Where(v => variantIds.Contains(v.Id))
                .Select(v => new { v.Id, v.ColourOrFlavour, v.Size, v.Product.Model }).ToListAsync(ct))
            .ToDictionary(v => v.Id, v => $"{v.Model}{(v.ColourOrFlavour is { } c ? $" / {c}" : "")}{(v.Size is { } z ? $" — {z}" : "")}");
        // Rows are sorted by end date. Status is Lifetime with no end date, Active when the end
        // date is today or later, and Expired otherwise. Days left is the end date minus today in
        // days: 10 days ahead gives 10, and an expiry 3 days ago gives -3.
        return rows.OrderBy(r => r.EndDate)
            .Select(r => new WarrantyRow(r.Id, r.SalesInvoiceId, r.Number, r.Party, r.Product,
                r.VariantId is { } variant ? variantNames.GetValueOrDefault(variant) : null, r.Serial, r.Qty, r.Unit, r.Duration, r.StartDate, r.EndDate,
                r.EndDate is null ? WarrantyComputedStatus.Lifetime
                    : r.EndDate >= today ? WarrantyComputedStatus.Active : WarrantyComputedStatus.Expired,
                r.EndDate?.DayNumber - today.DayNumber, r.Serial2, r.ProductId))
            .ToList();
    }

    /// <summary>Filterable activity feed.</summary>
    public async Task<IReadOnlyList<DaybookRow>> GetDaybookAsync(
        DateOnly? from, DateOnly? to, Guid? accountId, JournalSource? source, string? search, CancellationToken ct)
    {
        // Opening-balance entries never appear in the feed; every other filter narrows this base
        // query.
        var entries = db.JournalEntries.AsNoTracking().Where(e => !e.IsOpening);
        // Each filter is added only when its value is supplied, so no arguments returns every
        // non-opening entry.
        if (from is { } f) entries = entries.Where(e => e.Date >= f);
        if (to is { } t) entries = entries.Where(e => e.Date <= t);
        if (source is { } s) entries = entries.Where(e => e.Source == s);
        // The search text is matched against the narration or the entry number, and blank or
        // whitespace text applies no filter.
        if (!string.IsNullOrWhiteSpace(search))
            entries = entries.Where(e => e.Narration.Contains(search!) || (e.Number != null && e.Number.Contains(search!)));
        // Account filter, server-side against the journal.
        if (accountId is not null) entries = entries.Where(e => e.Lines.Any(l => l.LedgerAccount!.FinancialAccountId == accountId));
        // TotalDebit is the sum of the entry's debit lines. It is the amount shown when the entry
        // has no source document total.
        var page = await entries.Select(e => new {
                e.Date, Number = e.Number ?? "", Memo = e.Narration, e.Source,
                e.SourceDocumentType, e.SourceDocumentId, e.PostedAtUtc,
                TotalDebit = e.Lines.Sum(l => l.Debit)
            })
            .ToListAsync(ct);
        // Every source document referenced by the loaded entries, of any type, is used for the
        // grand-total lookup below.
        var docIds = page.Where(e => e.SourceDocumentId is not null).Select(e => e.SourceDocumentId!.Value).Distinct().ToList();
        // Wholesale, cancelled, replacement and parcel marks per document. They are filled only
        // for sales and purchase invoices.
        Dictionary<Guid, DocMarks> marks;
        {
            // Ids of sales invoices among the sources; only these get replacement numbers and
            // parcels.
            var sales = page.Where(e => e.SourceDocumentType == AllocationTargetType.SalesInvoice && e.SourceDocumentId is not null)
                .Select(e => e.SourceDocumentId!.Value).Distinct().ToList();
            // Purchase-invoice sources get the wholesale and cancelled marks alongside sales.
            var buys = page.Where(e => e.SourceDocumentType == AllocationTargetType.PurchaseInvoice && e.SourceDocumentId is not null)
                .Select(e => e.SourceDocumentId!.Value).Distinct().ToList();
            // Cancelled is true for Cancelled, Returned and PartiallyReturned documents, so any
            // return marks the daybook row as cancelled.
            var rows = (await db.Documents.AsNoTracking()
                    .Where(d => sales.Contains(d.Id) || buys.Contains(d.Id))
                    .Select(d => new { d.Id, d.IsWholesale, d.Status, d.ReplacesInvoiceId, d.ReplacedByInvoiceId })
                    .ToListAsync(ct))
                .Select(d => (d.Id, d.IsWholesale,
                    Cancelled: d.Status == DocumentStatus.Cancelled || d.Status == DocumentStatus.Returned || d.Status == DocumentStatus.PartiallyReturned,
                    d.ReplacesInvoiceId, d.ReplacedByInvoiceId))
                .ToList();
            // Loads the numbers of documents that a sales source replaces or is replaced by.
            // Purchase invoices' links are not loaded here.
            var numbers = await db.Documents.AsNoTracking()
                .Where(d => db.Documents.Any(x => sales.Contains(x.Id) && (x.ReplacesInvoiceId == d.Id || x.ReplacedByInvoiceId == d.Id)))
                .ToDictionaryAsync(d => d.Id, d => d.Number, ct);
            // Returns a link only when the id is set and its number was loaded; otherwise it
            // returns null.
            DocumentLink? Link(Guid? id) => id is { } want && numbers.TryGetValue(want, out var number) ? new(want, number) : null;
            // Parcels are looked up for sales sources only.
            var parcels = await this.Parcels(sales, ct);
            // Marks are keyed by document id and are read back per entry in the final projection.
            marks = rows.ToDictionary(r => r.Id, r => new DocMarks(
                r.IsWholesale,
                r.Cancelled,
                Link(r.ReplacesInvoiceId),
                Link(r.ReplacedByInvoiceId),
                parcels.GetValueOrDefault(r.Id)));
        }
        // Grand total per referenced document, used as the row amount in place of the journal's
        // debit total.
        var totals = await db.Documents.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.GrandTotal })
            .ToDictionaryAsync(d => d.Id, d => d.GrandTotal, ct);
        // The amount prefers the linked document's grand total and falls back to the entry's total
        // debit. Entries without marks show not wholesale and not cancelled, with no links or
        // parcel.
        return page.Select(e => new BusinessPlatform.Application.Reports.DaybookRow(e.Date, e.Source.ToString(), e.Number, e.Memo ?? "", totals.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty, e.TotalDebit), e.SourceDocumentType, e.SourceDocumentId, e.PostedAtUtc, marks.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty)?.Wholesale ?? false, marks.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty)?.Cancelled ?? false, marks.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty)?.Replaces, marks.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty)?.ReplacedBy, marks.GetValueOrDefault(e.SourceDocumentId ?? Guid.Empty)?.Parcel)).ToList();
    }

    /// <summary>Document register with a server-side payment filter — a payment
    /// split across several accounts of one type still shows the bill once.</summary>
    public async Task<IReadOnlyList<DocumentRegisterRow>> GetDocumentsAsync(
        DateOnly from, DateOnly to, DocumentKind kind, DocumentStatus? status, Guid? customerId, Guid? supplierId,
        Guid? createdBy, FinancialAccountType? paymentType, bool taxableOnly, CancellationToken ct)
    {
        // The bounds are copied into locals for the subqueries below.
        var lo = from;
        var hi = to;
        // Documents that a void invoice or void receipt dated after the range points to are left
        // out of the register.
        var voidedLater = db.Documents
            .Where(d => (d.Kind == DocumentKind.VoidInvoice || d.Kind == DocumentKind.VoidReceipt) && d.Date > hi && d.SourceDocumentId != null)
            .Select(d => d.SourceDocumentId!.Value);
        var voidedHere = db.Documents
            .Where(d => (d.Kind == DocumentKind.VoidInvoice || d.Kind == DocumentKind.VoidReceipt) && d.Date >= lo && d.Date <= hi && d.SourceDocumentId != null)
            .Select(d => d.SourceDocumentId!.Value);
        // Filters by kind, range and the optional arguments. The customer filter applies only to
        // invoices and the supplier filter only to purchase entries. The payment filter needs an
        // allocation line whose voucher's cash/bank account has the requested type and whose
        // ledger entry debits that same account. Party falls back from customer name to supplier
        // name to a dash.
        var docs = db.Documents.Where(d => d.Kind == kind && d.Date >= lo && d.Date <= hi
                && !voidedLater.Contains(d.Id))
            .Where(d => !taxableOnly || d.TaxableSubTotal > 0)
            .Where(d => !status.HasValue || d.Status == status)
            .Where(d => kind != DocumentKind.Invoice || customerId == null || d.CustomerId == customerId)
            .Where(d => kind != DocumentKind.PurchaseEntry || supplierId == null || d.SupplierId == supplierId)
            .Where(d => createdBy == null || d.CreatedByUserId == createdBy)
            .Where(d => paymentType == null
                || d.AllocationLines.Any(l => (l.TargetType == AllocationTargetType.SalesInvoice || l.TargetType == AllocationTargetType.SalesReceipt
                                               || l.TargetType == AllocationTargetType.PurchaseInvoice || l.TargetType == AllocationTargetType.PurchaseReturn)
                                              && l.Voucher.CashBankAccountId != null
                                              && db.FinancialAccounts.Any(a => a.Id == l.Voucher.CashBankAccountId && a.Type == paymentType)
                                              && db.JournalLines.Any(j => j.EntryId == l.Voucher.LedgerEntryId && j.LedgerAccountId == l.Voucher.CashBankAccountId && j.Debit > 0)))
            .Select(d => new {
                d.Id, d.Date, d.Number, Party = d.CustomerName ?? d.SupplierName ?? "—",
                d.SubTotal, d.DiscountTotal, d.TaxTotal, d.GrandTotal, d.PaidAmount, d.ChargesTotal, d.RoundOff,
                d.Status, d.CreatedAtUtc, d.ChangeAmount, d.SettledOutstanding,
                d.SalesChannelId, d.RewardRedeemed, d.ReturnSettled, d.IsWholesale,
                d.ReplacesInvoiceId, d.ReplacedByInvoiceId, d.ReimbursableTotal, d.Void
            });
        // Newest first, then by number descending. Number is compared as text in that second sort.
        var page = await docs
            .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number)
            .ToListAsync(ct);
        // What a document paid is its allocation legs — receipts into it,
        // refund/return legs against it (stored positive).
        var ids = page.Select(d => d.Id).ToList();
        // Per-document sum of line discounts, counting only lines with a positive discount.
        var lineDisc = await db.DocumentLines.AsNoTracking().Where(l => ids.Contains(l.DocumentId) && l.DiscountAmount > 0)
            .GroupBy(l => l.DocumentId)
            .Select(g => new { g.Key, N = g.Sum(l => l.DiscountAmount) })
            .ToDictionaryAsync(l => l.Key, l => l.N, ct);
        // Distinct pairs of document and cash/bank account name among its payment legs.
        var perDoc = await db.PaymentLegs.AsNoTracking()
            .Where(l => ids.Contains(l.TargetId)
                && (l.TargetType == AllocationTargetType.SalesInvoice || l.TargetType == AllocationTargetType.SalesReceipt
                    || l.TargetType == AllocationTargetType.PurchaseInvoice || l.TargetType == AllocationTargetType.PurchaseReturn))
            .Select(l => new { l.TargetId, l.CashBankAccount!.Name })
            .Distinct()
            .ToListAsync(ct);
        // Account names per document are joined with ", ". Thanks to the Distinct above, an
        // account used by several legs appears once.
        var paidVia = perDoc.GroupBy(d => d.TargetId).ToDictionary(d => d.Key, d => string.Join(", ", d.Select(x => x.Name)));
        // Each leg keeps the raw stored method, shaped label+method the way the
        // document list draws it in the app language.
        var local = (await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct))?.Language ?? AppLanguage.Bangla;
        // Shorthand for the localized label of a stored method code in a given language.
        string Show(AppLanguage to, string code) => LocalizedLabels.Label(to, code);
        // Each leg with a cash/bank account becomes a DocPaymentLeg. Its label is the method name,
        // ": ", and the localized label, both in the app language, and it keeps the amount,
        // voucher date and receipt number.
        var legs = (await db.PaymentLegs.AsNoTracking()
            .Where(l => ids.Contains(l.TargetId) && l.CashBankAccountId != null
                && (l.TargetType == AllocationTargetType.SalesInvoice || l.TargetType == AllocationTargetType.SalesReceipt
                    || l.TargetType == AllocationTargetType.PurchaseInvoice || l.TargetType == AllocationTargetType.PurchaseReturn))
            .Select(l => new { l.TargetId, l.CashBankAccountId, l.CashBankAccount!.Method, l.Amount, l.Voucher.Date, l.Voucher.ReceiptNumber })
            .ToListAsync(ct)).GroupBy(l => l.TargetId).ToDictionary(g => g.Key, g => g.Select(l =>
            new BusinessPlatform.Application.Reports.DocPaymentLeg(l.CashBankAccountId!.Value,
                LocalizedLabels.Method(local, l.Method.ToString()) + ": " + Show(local, l.Method.ToString()),
                LocalizedLabels.Method(local, l.Method.ToString()), l.Amount, l.Date, l.ReceiptNumber)).ToList());
        // Bills each row replaces or was replaced by, with their numbers.
        var links = new DocumentLinks(await db.Documents.AsNoTracking()
            .Where(d => db.Documents.Any(x => ids.Contains(x.Id) && (x.ReplacesInvoiceId == d.Id || x.ReplacedByInvoiceId == d.Id)))
            .ToDictionaryAsync(d => d.Id, d => d.Number, ct));
        // Sales channels referenced by the loaded documents.
        var chanIds = page.Where(p => p.SalesChannelId != null).Select(p => p.SalesChannelId!.Value).Distinct().ToList();
        // Name, courier flag and tracking template per channel.
        var channels = await db.SalesChannels.AsNoTracking().Where(c => chanIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => (Name: c.Name, c.IsCourier, c.TrackingUrlTemplate), ct);
        // Parcel details for every listed document.
        var parcels = await this.Parcels(ids, ct);
        // Each loaded document becomes one register row.
        return page.Select(r => {
            // A missing or unknown channel gives the default tuple, so its name and template are
            // null and IsCourier is false.
            var channel = r.SalesChannelId is { } ch && channels.TryGetValue(ch, out var c) ? c : default;
            // The subtotal adds the line discounts back, or subtracts them for a void document:
            // 900 with 100 of line discounts shows 1000, or 800 if void. Due is zero for a void
            // document. Otherwise it is grand total minus paid, reward redeemed and return
            // settled, floored at zero: 1000 - 600 - 50 - 0 gives 350.
            return new DocumentRegisterRow(r.Id, r.Date, r.Number, r.Party,
                r.SubTotal + (r.Void ? -1 : 1) * lineDisc.GetValueOrDefault(r.Id),
                r.DiscountTotal, r.TaxTotal,
                r.GrandTotal, r.PaidAmount,
                r.Void || r.Status == DocumentStatus.Void ? 0m : Math.Max(0, r.GrandTotal - r.PaidAmount - r.RewardRedeemed - r.ReturnSettled), r.Status.ToString(), r.ChargesTotal, r.RoundOff,
                paidVia.GetValueOrDefault(r.Id), r.CreatedAtUtc, r.ChangeAmount, r.SettledOutstanding, channel.Name, channel.IsCourier, channel.TrackingUrlTemplate, legs.GetValueOrDefault(r.Id), r.IsWholesale, links.Of(r.ReplacesInvoiceId), links.Of(r.ReplacedByInvoiceId), parcels.GetValueOrDefault(r.Id), r.ReimbursableTotal);
        }).ToList();
    }

    /// <summary>Commission per service provider over a period. Accrues on sale;
    /// the provider answers for the service afterwards.</summary>
    public async Task<IReadOnlyList<CommissionRow>> GetCommissionsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Earned commission per provider for the range; each entry becomes one output row.
        var commissionList = await commissions.EarnedAsync(from, to, ct);
        // The provider ids from the range's rows go through FinalOwing, and the result decides
        // whose earnings feed the balance column.
        var ids = FinalOwing(commissionList.Select(x => x.ProviderId!.Value).ToList());
        // Earned commission through the second EarnedAsync overload, kept only for the providers
        // in that set and grouped by provider.
        var allEarned = (await commissions.EarnedAsync(from, ct))
            .Where(x => ids.Contains(x.ProviderId!.Value))
            .ToGroupedDictionary(x => x.ProviderId!.Value, x => x.Commission);
        // Commission paid per provider from the unbounded PaidAsync call.
        var allPaid = (await commissions.PaidAsync(ct)).ToGroupedDictionary(x => x.ProviderId, x => x.Paid);
        // Provider display names; a missing name shows as a dash.
        var names = await ProviderNames(ids.ToList(), ct);
        // Paid within the range per provider, shown as its own column.
        var paidInRange = (await commissions.PaidAsync(from, to, ct))
            .ToGroupedDictionary(x => x.ProviderId, x => x.Paid);
        // The last column is the balance: earned from the grouped earnings minus all paid. A
        // provider missing from either dictionary counts as zero on that side.
        return commissionList
            .Select(x => new CommissionRow(x.ProviderId!.Value, names.GetValueOrDefault(x.ProviderId!.Value, "—"), x.Services, x.Revenue, x.Commission,
                paidInRange.GetValueOrDefault(x.ProviderId!.Value), allEarned.GetValueOrDefault(x.ProviderId!.Value) - allPaid.GetValueOrDefault(x.ProviderId!.Value)))
            .ToList();
    }

    /// <summary>Referrals booked per person per month — accruals minus
    /// reversals per (referrer, year, month).</summary>
    public async Task<IReadOnlyList<ReferralRow>> GetReferralsAsync(DateOnly from, DateOnly to, Guid? referrerId, CancellationToken ct)
    {
        // Referral accruals for the range, narrowed to one referrer when an id is given.
        var earned = (await commissions.ReferralsEarnedAsync(from, to, ct))
            .Where(x => x.ReferrerId == referrerId || referrerId == null)
            .ToList();
        // Reversals for the range, narrowed by the same referrer rule.
        var returned = (await commissions.ReferralsReturnedAsync(from, to, ct))
            .Where(x => x.ReferrerId == referrerId || referrerId == null)
            .ToList();
        // Referrers seen on either side, so a month with only reversals still gets a named row.
        var ids = earned.Select(x => x.ReferrerId).Concat(returned.Select(x => x.ReferrerId)).Distinct().ToList();
        // Referrer names come from Parties; an unknown id shows a dash.
        var names = await db.Parties.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(x => x.Id, x => x.FullName, ct);
        // One row per referrer per month, month = business day of the bill.
        var keys = earned.Select(x => (x.ReferrerId, x.Year, x.Month)).Union(returned.Select(x => (x.ReferrerId, x.Year, x.Month))).Distinct();
        // Latest year and month first, then by referrer id.
        return keys
            .OrderByDescending(k => k.Year).ThenByDescending(k => k.Month).ThenBy(k => k.ReferrerId)
            .Select(k => {
                // The earned entry for this referrer and month, or null when there were only
                // reversals.
                var e = earned.FirstOrDefault(x => x.ReferrerId == k.ReferrerId && x.Year == k.Year && x.Month == k.Month);
                // The reversed amount for the same key, or zero.
                var reversed = returned.FirstOrDefault(x => x.ReferrerId == k.ReferrerId && x.Year == k.Year && x.Month == k.Month)?.Amount ?? 0m;
                var accrued = e?.Commission ?? 0m;
                // The period label is a four-digit year, a dash and a two-digit month, so month 3
                // prints as 03. Net is accrued minus reversed: 120 accrued and 20 reversed give
                // 100.
                return new ReferralRow(k.ReferrerId, names.GetValueOrDefault(k.ReferrerId, "—"), $"{k.Year:0000}-{k.Month:00}",
                    e?.Bills ?? 0, e?.Tests ?? 0m, accrued, reversed, accrued - reversed);
            }).ToList();
    }

    /// <summary>Payroll register: finalized payslips over the period, one row
    /// per employee — payslip count, allowance earnings and the payslip totals.</summary>
    public async Task<IReadOnlyList<PayrollReportRow>> GetPayrollReportAsync(int fromYear, int fromMonth, int toYear, int toMonth, CancellationToken ct)
    {
        // Turns year and month into one month index so a range can cross a year end. Month 11 of
        // year Y is Y*12+11, and month 2 of Y+1 is Y*12+14, so that range covers four months.
        var lo = fromYear * 12 + fromMonth;
        var hi = toYear * 12 + toMonth;
        // Only finalized payslips with both finalization timestamps set, inside the month range.
        var payslips = await db.Payslips.AsNoTracking()
            .Where(p => p.Status == PayslipStatus.Finalized
                && p.RunFinalizedAtUtc != null && p.FinalizedAt != null
                && p.Year * 12 + p.Month >= lo && p.Year * 12 + p.Month <= hi)
            .Select(p => new { PayslipId = p.Id, p.EmployeeId, p.Gross, p.Deductions, p.Net, p.PayrollRunId, p.Year, p.Month })
            .ToListAsync(ct);
        // Employees that have at least one qualifying payslip.
        var ids = payslips.Select(p => p.EmployeeId).Distinct().ToList();
        // Name, code and designation per employee. An employee who is not found shows a dash with
        // null code and designation.
        var byId = await db.Employees.AsNoTracking().Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.FullName, e.Code, e.Designation }).ToDictionaryAsync(e => e.Id, ct);
        // Allowance earnings per payslip — one scan for the whole range.
        var earningsByPayslip = await (from l in db.PayslipLines.AsNoTracking()
                                       join e in db.PayElements.AsNoTracking() on l.PayElementId equals e.Id
                                       where l.Type == PayslipLineType.Earning && e.Nature == PayElementNature.Allowance
                                             && ids.Contains(l.Payslip.EmployeeId)
                                             && l.Payslip.Year * 12 + l.Payslip.Month >= lo && l.Payslip.Year * 12 + l.Payslip.Month <= hi
                                       group l by l.PayslipId into g
                                       select new { g.Key, Amount = g.Sum(x => x.Amount) })
                                      .ToDictionaryAsync(x => x.Key, x => x.Amount, ct);
        // One row per employee with the number of payslips and the summed totals.
        return payslips
            .GroupBy(p => p.EmployeeId)
            .Select(g => {
                // Employee details for the row, or null.
                var e = byId.GetValueOrDefault(g.Key);
                // The allowance sum looks up each finalized payslip's allowance total, zero when
                // it has none. Allowance lines on payslips outside this list are never read.
                return new PayrollReportRow(g.Key, e?.FullName ?? "—", e?.Code, e?.Designation, g.Count(),
                    g.Sum(x => earningsByPayslip.GetValueOrDefault(x.PayslipId)),
                    g.Sum(x => x.Gross),
                    g.Sum(x => x.Deductions),
                    g.Sum(x => x.Net));
            }).ToList();
    }

    /// <summary>Sales per sales person over a period, matched to staff by the
    /// id in the line's sales-person label.</summary>
    public async Task<IReadOnlyList<SalesPersonRow>> GetSalesPersonsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The bounds are copied into locals for the query.
        var lo = from;
        var hi = to;
        // Non-free lines with a non-empty sales-person label, on invoices that are not void, in
        // the range, with status Completed, PartiallyReturned or Returned. They are grouped by the
        // exact label text.
        var grouped = (await db.DocumentLines.AsNoTracking()
            .Where(l => l.SalesPerson != "" && l.Document.Kind == DocumentKind.Invoice
                && (l.Document.Status == DocumentStatus.Completed || l.Document.Status == DocumentStatus.PartiallyReturned || l.Document.Status == DocumentStatus.Returned)
                && l.Document.Void == false && l.Document.Date >= lo && l.Document.Date <= hi
                && l.FreeIssue == false)
            .Select(l => new { l.SalesPerson, l.Description, l.TotalAmount, l.Commission })
            .ToListAsync(ct))
            .GroupBy(l => l.SalesPerson)
            .ToList();
        // Reads the Guid between the first '(' and the next ')'. It returns null when there is no
        // '(' or no ')' after it, or when the text is not a Guid.
        static Guid? Cols(string s)
        {
            var start = s.IndexOf('(', StringComparison.Ordinal);
            if (start < 0) return null;
            var end = s.IndexOf(')', start);
            return end > start && Guid.TryParse(s.AsSpan(start + 1, end - start - 1), out var id) ? id : null;
        }
        // Employee ids that could be read from the labels.
        var ids = grouped.Select(g => Cols(g.Key)).OfType<Guid>().Distinct().ToList();
        // Employees for those ids, keyed by id.
        var byEmployee = await db.Employees.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, ct);
        // Two labels with the same id but different text stay as separate rows, since grouping is
        // by the whole label.
        return grouped.Select(g =>
        {
            // The label's embedded id, or null.
            var id = Cols(g.Key);
            // The employee only when the label has an id and that employee exists.
            BusinessPlatform.Domain.Entities.Employee? e = id is { } key ? byEmployee.GetValueOrDefault(key) : null;
            // The name is the employee's full name, or else the raw label. Item count is the
            // number of distinct line descriptions; revenue and commission are summed over the
            // lines.
            return new SalesPersonRow(id, g.Key, e?.FullName ?? g.Key, e?.Code, e?.Designation, g.Select(x => x.Description).Distinct().Count(), g.Sum(x => x.TotalAmount), g.Sum(x => x.Commission));
        }).OrderByDescending(x => x.Revenue).ToList();
    }

    /// <summary>One sales person over a period: totals, one row per invoice
    /// and one per product, recomputed from the invoice lines.</summary>
    public async Task<SalesPersonDetails?> GetSalesPersonDetailsAsync(Guid employeeId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // An empty id cannot match any label, so the method returns null straight away.
        if (employeeId == Guid.Empty) return null;

        // The bounds are copied into locals.
        var lo = from;
        var hi = to;
        // Uses the same line filter as the sales-person summary, plus quantity, product and
        // invoice fields.
        var lines = await db.DocumentLines.AsNoTracking()
            .Where(l => l.SalesPerson != "" && l.Document.Kind == DocumentKind.Invoice
                && (l.Document.Status == DocumentStatus.Completed || l.Document.Status == DocumentStatus.PartiallyReturned || l.Document.Status == DocumentStatus.Returned)
                && l.Document.Void == false && l.Document.Date >= lo && l.Document.Date <= hi
                && l.FreeIssue == false)
            .Select(l => new { l.SalesPerson, l.Description, l.TotalAmount, l.Quantity, l.Commission, l.ProductId,
                InvoiceId = l.Document.Id, Number = l.Document.Number, InvoiceDate = l.Document.Date })
            .ToListAsync(ct);
        // The sales person is matched by the id embedded in the "name (id)" label.
        static string? Probe(string s) {
            // Takes the text between the first '(' and the next ')' without parsing it.
            var start = s.IndexOf('(', StringComparison.Ordinal);
            if (start < 0) return null;
            var end = s.IndexOf(')', start);
            return end > start ? s[(start + 1)..end] : null;
        }
        // The match compares that text with the id's default ToString form, lower-case with
        // hyphens. A label holding the id in another form does not match.
        lines = lines.Where(l => Probe(l.SalesPerson) == employeeId.ToString()).ToList();
        // Products on the matched lines; lines without a product get no item row.
        var ids = lines.Where(l => l.ProductId != null).Select(l => l.ProductId!.Value).Distinct().ToList();
        // Model and SKU per product, keyed by id.
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).Select(p => new { p.Id, Name = p.Model, p.Sku }).ToDictionaryAsync(p => p.Id, ct);
        // One item row per product with summed quantity and revenue, sorted by revenue. A missing
        // product shows a dash and an empty SKU.
        var items = lines.Where(l => l.ProductId != null).GroupBy(l => l.ProductId!.Value)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => x.Quantity), Revenue = g.Sum(x => x.TotalAmount) })
            .Select(x => new SalesPersonItemRow(x.ProductId, products.GetValueOrDefault(x.ProductId)?.Name ?? "—", products.GetValueOrDefault(x.ProductId)?.Sku ?? "", x.Qty, x.Revenue))
            .OrderByDescending(x => x.Revenue).ToList();
        // Totals include lines without a product. The invoice count is distinct invoice ids.
        // Invoice rows group by id, number and date, newest first, then by number.
        return new SalesPersonDetails(lines.Select(l => l.InvoiceId).Distinct().Count(), lines.Sum(l => l.Quantity), lines.Sum(l => l.TotalAmount), lines.Sum(l => l.Commission),
            lines.GroupBy(l => new { l.InvoiceId, l.Number, l.InvoiceDate }).Select(g => new SalesPersonInvoiceRow(g.Key.InvoiceId, g.Key.Number, g.Key.InvoiceDate, g.Sum(x => x.Quantity), g.Sum(x => x.TotalAmount), g.Sum(x => x.Commission))).OrderByDescending(x => x.Date).ThenBy(x => x.Number).ToList(), items);
    }

    /// <summary>Sold, returned and net quantity per product over an optional
    /// period, with the referral commission on the net.</summary>
    public async Task<IReadOnlyList<ProductSkuConsumptionRow>> GetProductSkuConsumptionAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // A missing bound becomes the earliest or latest possible date, so that side of the range
        // is unbounded.
        var fromD = from ?? DateOnly.MinValue;
        var toD = to ?? DateOnly.MaxValue;
        // Sold lines: not free, on non-void invoices that are neither pending nor cancelled.
        var soldCols = await db.DocumentLines.AsNoTracking().Where(l => l.FreeIssue == false)
            .Where(l => l.Document.Date >= fromD && l.Document.Date <= toD && l.Document.Kind == DocumentKind.Invoice
                && !l.Document.Void && l.Document.Status != DocumentStatus.Pending && l.Document.Status != DocumentStatus.Cancelled)
            .Select(l => new { l.ProductId, l.Quantity, l.TotalAmount })
            .ToListAsync(ct);
        // Returned lines come from Receipt and PurchaseReturn documents under the same void,
        // status and free-issue rules.
        var retLines = await db.DocumentLines.AsNoTracking().Where(l => l.FreeIssue == false)
            .Where(l => l.Document.Date >= fromD && l.Document.Date <= toD
                && (l.Document.Kind == DocumentKind.Receipt || l.Document.Kind == DocumentKind.PurchaseReturn)
                && !l.Document.Void && l.Document.Status != DocumentStatus.Pending && l.Document.Status != DocumentStatus.Cancelled)
            .Select(l => new { l.ProductId, l.Quantity, l.TotalAmount })
            .ToListAsync(ct);
        // Only products that were sold get a row; a product that was only returned is not
        // reported.
        var ids = soldCols.Where(l => l.ProductId != null).Select(l => l.ProductId!.Value).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Model, p.Sku, p.ReferralCommissionPercent }).ToDictionaryAsync(p => p.Id, ct);
        // One row per sold product.
        var rows = soldCols.Where(l => l.ProductId != null).GroupBy(l => l.ProductId!.Value)
            .Select(g => {
                var sold = g.Sum(l => l.Quantity);
                // Returns are summed by scanning every return line for each product.
                var returned = retLines.Where(l => l.ProductId == g.Key).Sum(l => l.Quantity);
                // Net is sold minus returned and can be negative.
                var net = sold - returned;
                var product = products.GetValueOrDefault(g.Key);
                // Commission is net quantity times the product's percent over 100: a net of 8 at 5
                // percent gives 0.4. A missing product gives a dash, an empty SKU and a zero rate.
                return new ProductSkuConsumptionRow(g.Key, product?.Model ?? "—", product?.Sku ?? "",
                    sold, returned, net, net * ((product?.ReferralCommissionPercent ?? 0m) / 100m));
            }).ToList();
        return rows;
    }

    /// <summary>
    /// Daily period-readiness marker for each day of the month: Closed if any
    /// correction was approved that day or the day carries an explicit Closed
    /// mark; Close if that day has any document or day-end/contra voucher;
    /// Hold otherwise.
    /// </summary>
    public async Task<IReadOnlyList<DayReadinessRow>> GetMonthReadinessAsync(int year, int month, CancellationToken ct)
    {
        // The first and last day of the month. AddMonths(1).AddDays(-1) gives the right month
        // length, for example 30 in a 30-day month.
        var firstDay = new DateOnly(year, month, 1);
        var lastDay = firstDay.AddMonths(1).AddDays(-1);
        // Day-close and contra entries count as activity.
        var voucherTypes = new[] { JournalSource.DayClose, JournalSource.ContraVoucher };
        // Dates with any such journal entry.
        var activeDates = await db.JournalEntries
            .Where(e => e.Date >= firstDay && e.Date <= lastDay && voucherTypes.Contains(e.SourceDocumentType))
            .Select(e => e.Date).ToHashSetAsync(ct);
        // Dates with any document of any kind.
        var docActiveDates = await db.Documents
            .Where(d => d.Date >= firstDay && d.Date <= lastDay)
            .Select(d => d.Date).ToHashSetAsync(ct);

        // Approved corrections whose approval instant falls in the calendar month measured in UTC.
        // The day of the month is taken from the stored approval time.
        var mistakesThisMonth = await db.CorrectionRequests
            .Where(r => r.Status == CorrectionRequestStatus.Approved
                && r.ApprovedAtUtc != null)
            .Where(r => r.ApprovedAtUtc!.Value.UtcDateTime >= new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc)
                && r.ApprovedAtUtc!.Value.UtcDateTime < new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1))
            .Select(r => new { r.ApprovedAtUtc!.Value.Day, r.AfterPayload, r.DocumentType, r.DocumentId })
            .ToListAsync(ct);

        // Stored readiness marks per date; only a Closed mark affects the result below.
        var explicitMarks = (await db.DayReadiness
            .Where(r => r.Date >= firstDay && r.Date <= lastDay)
            .Select(r => new { r.Date, r.State })
            .ToListAsync(ct)).ToDictionary(r => r.Date, r => r.State);

        // Capacity is the number of days in the month, one row per day.
        var rows = new List<DayReadinessRow>(lastDay.Day);
        for (var d = 1; d <= lastDay.Day; d++)
        {
            // Each day's activity, correction and mark are checked in order.
            var date = new DateOnly(year, month, d);
            var hasActivity = activeDates.Contains(date) || docActiveDates.Contains(date);
            var hasMistake = mistakesThisMonth.Any(m => m.Day == d);
            // Closed wins over Close, which wins over Hold. A day with an approved correction or
            // an explicit Closed mark is Closed even without activity.
            var state = hasMistake || explicitMarks.GetValueOrDefault(date) == DayReadinessState.Closed
                ? DayReadinessState.Closed
                : hasActivity ? DayReadinessState.Close : DayReadinessState.Hold;
            rows.Add(new DayReadinessRow(date, state));
        }

        return rows;
    }

    /// <summary>
    /// One day's correction markers: every correction request approved that
    /// day — proposer, approver, document, and the page it returns to.
    /// </summary>
    public async Task<IReadOnlyList<DayMarkerRow>> GetDayMarkersAsync(DateOnly date, CancellationToken ct)
    {
        // Reason codes used for native corrections, with English and Bangla names, for labelling
        // Reason2.
        var reasons = (await db.Reasons.Where(r => r.AppliesNativeCorrection).Select(r => new { r.Code, r.NameEn, r.NameBn }).ToListAsync(ct))
            .ToDictionary(r => r.Code, r => (r.NameEn, r.NameBn));
        // True when the app language is Bangla, including when there is no settings row.
        var bn = ((await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct))?.Language ?? AppLanguage.Bangla) == AppLanguage.Bangla;
        // The day runs from midnight at the business offset to the next midnight. The end is
        // exclusive.
        var start = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), DateUtilities.BusinessOffset);
        var end = start.AddDays(1);
        // Approved corrections inside that window. The document reference is a number for sales
        // invoices and purchase entries, a SKU for product prices, and the date text for opening
        // prices; other types get null. Proposer and approver show the linked employee's name, or
        // else the username.
        var rows = (await db.CorrectionRequests.Where(r => r.Status == CorrectionRequestStatus.Approved
                && r.ApprovedAtUtc != null && r.ApprovedAtUtc >= start && r.ApprovedAtUtc < end)
            .Select(r => new {
                r.Id, r.DocumentType, r.DocumentId,
                Document = (r.DocumentType == CorrectionDocumentType.SalesInvoice ? db.Documents.Where(d => d.Id == r.DocumentId).Select(d => d.Number).FirstOrDefault()
                    : r.DocumentType == CorrectionDocumentType.PurchaseEntry ? db.Documents.Where(d => d.Id == r.DocumentId).Select(d => d.Number).FirstOrDefault()
                    : r.DocumentType == CorrectionDocumentType.ProductPrice ? db.Products.Where(p => p.Id == r.DocumentId).Select(p => p.Sku).FirstOrDefault()
                    : r.DocumentType == CorrectionDocumentType.OpeningPrice ? db.OpeningBalances.Where(o => o.Id == r.DocumentId).Select(o => o.Date.ToString()).FirstOrDefault()
                    : null),
                r.Reason, r.Reason2, r.Details, r.ApprovedAtUtc,
                Proposer = db.AppUsers.Where(u => u.Id == r.ProposedByUserId)
                    .Select(u => u.EmployeeId == null ? u.Username : db.Employees.Where(e => e.Id == u.EmployeeId).Select(e => e.FullName).FirstOrDefault() ?? u.Username)
                    .FirstOrDefault(),
                Approver = r.ApprovedByUserId == null ? null
                    : db.AppUsers.Where(u => u.Id == r.ApprovedByUserId)
                        .Select(u => u.EmployeeId == null ? u.Username : db.Employees.Where(e => e.Id == u.EmployeeId).Select(e => e.FullName).FirstOrDefault() ?? u.Username)
                        .FirstOrDefault()
            })
            .ToListAsync(ct)).OrderBy(v => v.ApprovedAtUtc).Select(r => {
            // The page a marker opens. Sales receipts go to the sales invoice page, and any
            // unlisted type goes to the opening balances page.
            var page = r.DocumentType switch {
                CorrectionDocumentType.SalesInvoice => "SalesInvoice",
                CorrectionDocumentType.PurchaseEntry => "PurchaseEntry",
                CorrectionDocumentType.ProductPrice => "Catalog",
                CorrectionDocumentType.SalesReceipt => "SalesInvoice",
                _ => "OpeningBalancesPage"
            };
            // A missing proposer shows a dash. Reason2 shows its localized name when the code is
            // known, and the raw code otherwise.
            return new DayMarkerRow(r.Id, r.Proposer ?? "—", r.Approver, r.DocumentType.ToString(), r.DocumentId, r.Document, r.Reason,
                r.Reason2 is { } c ? (reasons.TryGetValue(c, out var n) ? (bn ? n.NameBn : n.NameEn) : c) : null, r.Details, r.ApprovedAtUtc!.Value, page);
        }).ToList();
        return rows;
    }

    /// <summary>
    /// Previous-year net profit for the current calendar month up to today's
    /// day of the month. A day the previous year's month doesn't have (Feb 29)
    /// falls back to that month's last day.
    /// </summary>
    public async Task<decimal> GetPreviousYearSameMonthNetProfitAsync(DateTimeOffset nowOffset, CancellationToken ct)
    {
        // Same month of the year before, starting on its first day.
        var prevYear = nowOffset.Year - 1;
        var monthStart = new DateOnly(prevYear, nowOffset.Month, 1);
        // The end day is today's day of the month, capped at the month's length that year. Day 29
        // of month 2 becomes day 28 when the previous year was not a leap year.
        var rawEnd = new DateOnly(prevYear, nowOffset.Month, Math.Min(nowOffset.Day, DateTime.DaysInMonth(prevYear, nowOffset.Month)));
        var monthEnd = rawEnd > new DateOnly(prevYear, 12, 31) ? new DateOnly(prevYear, 12, 31) : rawEnd;
        // Profit is computed by ProfitForRangeAsync over that start and end.
        return await ProfitForRangeAsync(monthStart, monthEnd, ct);
    }
}
