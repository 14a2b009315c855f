/*
 * Classifies a batch of cash entries into a kind string plus a Facts record, reading the database
 * in bulk so that each source table, payments, cashbook rows and parties are queried at most once
 * per call. Typed links on the entries are resolved to their documents first, then document
 * numbers found in memos are looked up in payments and cashbook entries, and then the parties
 * named by both. A per-entry pass picks the kind, with reversals and typed links outranking memo
 * prefixes, and fills the facts from whichever lookup applied. Each step reads dictionaries built
 * by the steps before it, so their order is required.
 */
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Async classification of one batch of unmatched fiscal-cash lines, shared by the matching-cash match and the
/// finance register. Three steps, all scoped to the batch: (1) axis/type from the entry itself — net direction, its
/// typed <c>Src*</c> link, or a memo prefix the app writes — no view data; (2) source and side-specific party from
/// those links and one round-trip per distinct source table, falling back to the <c>...Inv-/Pay-/Ret-NNNNN</c> number
/// the finance memos carry; (3) cash facts from a cash-number extract of the batch, matched to the raw
/// <c>cashbook_entries</c> row so the raw category name appears.
/// </summary>
public sealed partial class CashMatchService : ICashMatchService
{
    // A document number as the numbering service writes it, e.g. "RCV-2026-0012" or "S1-INV-2026-0003".
    private static readonly Regex DocNumber = new(@"\b(?:[A-Z0-9]+-)?[A-Z]{2,5}-\d{4}-\d+\b", RegexOptions.Compiled);

    /// <summary>
    /// Matched case-insensitively anywhere in the memo, not only as a prefix, so any memo
    /// containing one of these words falls into the salary arm unless an earlier arm has already
    /// matched.
    /// </summary>
    private static readonly string[] SalaryLabels = ["salary", "wage", "বেতন"];

    /// <summary>
    /// Returns only the first match. For example, "Payment RCV-2026-0012 received" yields
    /// "RCV-2026-0012", and a memo with no such number yields null.
    /// </summary>
    private static string? NumberIn(string memo) => DocNumber.Match(memo) is { Success: true } m ? m.Value : null;

    // Entries the payment service posts carry the payment's number in the memo.
    private static bool CarriesPayment(Entry e) => e.Memo is { } m
        && (m.StartsWith("Payment ", StringComparison.Ordinal) || m.StartsWith("Add money ", StringComparison.Ordinal)
            || m.StartsWith("Reduce money ", StringComparison.Ordinal));

    /// <summary>
    /// Returns one tuple per input entry, in input order. The kind is a fixed string label, and
    /// Facts carries the display number, party name, note, source label and source id.
    /// </summary>
    private async Task<IReadOnlyList<(Entry Entry, string Kind, Facts Facts)>> ClassifyAsync(
        IReadOnlyList<Entry> entries, CancellationToken ct = default)
    {
        // ---- 2a. resolve each link to its record ----
        var byId = new Dictionary<Guid, (string Number, Guid? PartyId, string Source)>();
        // An entry with SrcId set must also have SrcType set, because .Value is read without a
        // check.
        foreach (var kind in entries.Where(e => e.SrcId is not null).GroupBy(e => e.SrcType!.Value))
        {
            var ids = kind.Select(e => e.SrcId!.Value).Distinct().ToList();
            // Any link type not listed here gets no byId row, so those entries fall back to the
            // number found in their memo.
            switch (kind.Key)
            {
                case AllocationTargetType.SalesInvoice:
                    // Contains becomes a single IN query per table. byId is keyed by record id
                    // across all four tables, and the source label stored here later becomes the
                    // entry's cashNote.
                    foreach (var x in await _db.SalesInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
                                 .Select(x => new { x.Id, x.Number, x.PartyId }).ToListAsync(ct))
                        byId[x.Id] = (x.Number, x.PartyId, "sale");
                    break;
                case AllocationTargetType.Purchase:
                    foreach (var x in await _db.Purchases.AsNoTracking().Where(x => ids.Contains(x.Id))
                                 .Select(x => new { x.Id, x.Number, x.PartyId }).ToListAsync(ct))
                        byId[x.Id] = (x.Number, x.PartyId, "purchase");
                    break;
                case AllocationTargetType.SalesReturn:
                    foreach (var x in await _db.SalesReturns.AsNoTracking().Where(x => ids.Contains(x.Id))
                                 .Select(x => new { x.Id, x.Number, x.PartyId }).ToListAsync(ct))
                        byId[x.Id] = (x.Number, x.PartyId, "salesReturn");
                    break;
                case AllocationTargetType.PurchaseReturn:
                    foreach (var x in await _db.PurchaseReturns.AsNoTracking().Where(x => ids.Contains(x.Id))
                                 .Select(x => new { x.Id, x.Number, x.PartyId }).ToListAsync(ct))
                        byId[x.Id] = (x.Number, x.PartyId, "purchaseReturn");
                    break;
            }
        }

        // ---- 2b. the finance fallback: NNNNN numbers in the memos, joined to payments and cashbook entries ----
        const string Prefix = "Cashbook ";
        // Only memos with a payment prefix contribute numbers, and memos without a parsable number
        // are dropped by OfType.
        var payNumbers = entries.Where(CarriesPayment).Select(e => NumberIn(e.Memo ?? "")).OfType<string>().Distinct().ToList();
        // The query is skipped when there is nothing to look up. If two payments share a number,
        // an arbitrary one of them is kept by First.
        var payRows = payNumbers.Count == 0
            ? new Dictionary<string, PayFact>()
            : (await _db.Payments.AsNoTracking().Where(p => payNumbers.Contains(p.Number))
            .Select(p => new PayFact(p.Number, p.Id, p.Direction, p.PartyId, p.Note))
            .ToListAsync(ct))
            .GroupBy(p => p.Number).ToDictionary(g => g.Key, g => g.First());
        var cashNumbers = entries.Where(e => e.Memo?.StartsWith(Prefix, StringComparison.Ordinal) == true)
            .Select(e => NumberIn(e.Memo!)).OfType<string>().Distinct().ToList();
        var cashRows = new Dictionary<string, (Guid Id, string Name)>();
        if (cashNumbers.Count > 0)
        {
            // The category join ignores the "SoftDelete" filter, so entries whose category has
            // been soft-deleted still resolve to its name.
            var links = _db.CashbookEntries.AsNoTracking().Join(
                _db.CashbookCategories.AsNoTracking().IgnoreQueryFilters(["SoftDelete"]), c => c.CategoryId, k => k.Id,
                (c, k) => new { c, k }).Where(x => cashNumbers.Contains(x.c.Number));
            // If several cashbook entries share a number, the last row read overwrites the earlier
            // ones.
            foreach (var row in await links.Select(x => new { x.c.Number, x.c.Id, Name = x.k.Name })
                         .ToListAsync(ct))
                cashRows[row.Number] = (row.Id, row.Name);
        }

        // ---- 2c. the parties the batch resolves to ----
        var partyIds = byId.Values.Select(x => x.PartyId)
            .Concat(payRows.Values.Select(p => p.PartyId)).OfType<Guid>().Distinct().ToList();
        // Filled from the party ids of both the linked documents and the payments, using one
        // query.
        var parties = new Dictionary<Guid, (string Name, PartyKind Kind, bool WalkIn)>();
        if (partyIds.Count > 0)
            foreach (var x in await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
                         .Select(p => new { p.Id, p.Name, p.Kind, p.IsSystemWalkIn }).ToListAsync(ct))
                parties[x.Id] = (x.Name, x.Kind, x.IsSystemWalkIn);

        // Returns null both for a missing id and for an id that the party query did not return.
        string? NameOf(Guid? id) => id is { } pid && parties.TryGetValue(pid, out var p) ? p.Name : null;

        // ---- 3. type and source from the entry itself; finance fallback for the fields it doesn't carry ----
        var resolved = new List<(Entry, string, Facts)>(entries.Count);
        foreach (var e in entries)
        {
            // Positive net is treated as money in. Zero or negative net takes the outflow branch
            // of every arm below.
            var matched = e.Net > 0;
            var memo = e.Memo ?? "";

            // source number: the link's number, else an NNNNN number written in the memo, else the entry's own number
            var number = e.SrcId is { } linkId && byId.TryGetValue(linkId, out var src)
                ? src.Number
                : NumberIn(memo) ?? e.Number;
            string? party = null, note = null, cashNote = null;
            Guid? srcId = null;
            // The linked document sets the party first.
            if (e.SrcId is { } id && byId.TryGetValue(id, out var rowAll))
            {
                party = NameOf(rowAll.PartyId); cashNote = rowAll.Source; srcId = id;
            }
            PayFact? payRow = null;
            // A matched payment replaces the source label and id, but it fills the party only when
            // the link left it null.
            if (CarriesPayment(e) && NumberIn(memo) is { } payNo && payRows.TryGetValue(payNo, out var pay))
            {
                payRow = pay; cashNote = "payment"; srcId = pay.Id;
                party ??= NameOf(pay.PartyId); note ??= pay.Note;
            }
            // Null when there is no payment row or the payment has no known party. The Payment arm
            // then relies on PartyId alone.
            PartyKind? payKind = payRow?.PartyId is { } payParty && parties.TryGetValue(payParty, out var pp)
                ? pp.Kind
                : null;

            // A reversal outranks every other rule, including typed links, so a cancelled sale
            // still classifies as cancelled_in or cancelled_out.
            var reversal = e.IsReversal || memo.StartsWith("Cancelled ", StringComparison.Ordinal)
                || memo.StartsWith("Corrected ", StringComparison.Ordinal);
            // Arms are tested top to bottom, and the first match wins. Typed links beat memo
            // prefixes, and "Loan repayment " must stay above "Loan ". For the Payment arm, an
            // inflow whose payment party is a vendor becomes supplier_refund, one with a customer
            // or other party becomes due_collection, and one whose payment was not found becomes
            // other_in.
            var match = reversal ? (matched ? "cancelled_in" : "cancelled_out") : e.SrcType switch
            {
                AllocationTargetType.SalesInvoice => matched ? "sale" : "other_out",
                AllocationTargetType.Purchase => matched ? "supplier_refund" : "purchase_paid",
                AllocationTargetType.SalesReturn => matched ? "other_in" : "customer_refund",
                AllocationTargetType.PurchaseReturn => matched ? "supplier_refund" : "other_out",
                _ when memo.StartsWith("Transfer", StringComparison.OrdinalIgnoreCase) => matched ? "transfer_in" : "transfer_out",
                _ when memo.StartsWith("Owner top-up — ", StringComparison.Ordinal) => "add_money",
                _ when memo.StartsWith("Owner equity ", StringComparison.Ordinal) => matched ? "add_money" : "reduce_money",
                _ when memo.StartsWith("Loan repayment ", StringComparison.Ordinal) => "loan_repayment",
                _ when memo.StartsWith("Loan ", StringComparison.Ordinal) => matched ? "loan_in" : "loan_repayment",
                _ when memo.StartsWith("Asset purchase ", StringComparison.Ordinal) => "asset_purchase",
                _ when memo.StartsWith("Asset disposal ", StringComparison.Ordinal) => "asset_sale",
                _ when memo.StartsWith("Add money ", StringComparison.Ordinal) || memo.StartsWith("Reduce money ", StringComparison.Ordinal)
                    => payRow?.Note?.StartsWith(NotePrefix, StringComparison.Ordinal) == true
                        ? (matched ? "count_fix_in" : "count_fix_out") : (matched ? "add_money" : "reduce_money"),
                _ when memo.StartsWith("Cash short", StringComparison.Ordinal) || memo.StartsWith("Cash over", StringComparison.Ordinal)
                    => matched ? "count_fix_in" : "count_fix_out",
                _ when memo.StartsWith(Prefix, StringComparison.Ordinal) => matched ? "other_income" : "expense",
                _ when memo.StartsWith("Payment ", StringComparison.Ordinal) =>
                    matched
                        ? (payKind == PartyKind.Vendor ? "supplier_refund" : payRow?.PartyId is null ? "other_in" : "due_collection")
                        : (payKind == PartyKind.Customer ? "customer_refund" : payRow?.PartyId is null ? "other_out" : "supplier_payment"),
                _ when memo.StartsWith("Payroll ", StringComparison.Ordinal) || memo.StartsWith("Salary", StringComparison.Ordinal)
                    || SalaryLabels.Any(w => memo.Contains(w, StringComparison.OrdinalIgnoreCase)) => matched ? "other_in" : "salary",
                _ when memo.StartsWith("Agent ", StringComparison.Ordinal) => matched ? "agent_in" : "agent_out",
                _ => matched ? "other_in" : "other_out",
            };
            // Only the Cashbook-prefixed kinds look up the raw cashbook row. The category name
            // replaces the note, and the cashbook entry becomes the source, overriding any link or
            // payment set above.
            if (match is "other_income" or "expense" && NumberIn(memo) is { } cashNo && cashRows.TryGetValue(cashNo, out var cash))
            {
                note = cash.Name; cashNote = "cashbook"; srcId = cash.Id;
            }
            resolved.Add((e, match, new Facts(number, party, note, cashNote, srcId)));
        }
        // Has exactly as many items as the input, so callers can align the results with the batch
        // by position.
        return resolved;
    }
}
