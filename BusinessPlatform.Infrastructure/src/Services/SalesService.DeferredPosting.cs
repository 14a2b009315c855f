/*
 * Splits a sales invoice's journal lines so that lines on delivery-held control accounts are
 * removed, replaced by net entries on two substitute accounts, and stored as JSON on the invoice;
 * it also looks up an invoice's id and number as a document link. ApplyDeferredPostingAsync
 * changes the invoice and returns the lines that still need posting.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    private async Task<List<JournalLineInput>> ApplyDeferredPostingAsync(SalesInvoice invoice, List<JournalLineInput> lines, CancellationToken ct)
    {
        // Lines on control accounts held until delivery are parked on the invoice; their net
        // revenue and receivable amounts post to the awaiting-delivery and goods-out accounts.
        var ids = lines.Select(l => l.AccountId).Distinct().ToList();
        // Tracked accounts, including ones not yet saved, are read from memory first, so only ids
        // missing there cost a database query.
        var controls = _db.Accounts.Local.Where(a => ids.Contains(a.Id)).ToDictionary(a => a.Id, a => a.ControlType);
        var unseen = ids.Where(id => !controls.ContainsKey(id)).ToList();
        if (unseen.Count > 0)
        {
            var fetched = await _db.Accounts.AsNoTracking()
                .Where(a => unseen.Contains(a.Id))
                .Select(a => new { a.Id, a.ControlType }).ToListAsync(ct);
            foreach (var a in fetched) controls[a.Id] = a.ControlType;
        }

        var remaining = new List<JournalLineInput>(lines.Count);
        var held = new List<HeldLine>();
        foreach (var l in lines)
        {
            // An account id found nowhere gets the enum's default value and is held only if that
            // default is in HeldUntilDelivered.
            var controlType = controls.GetValueOrDefault(l.AccountId);
            if (HeldUntilDelivered.Contains(controlType))
                held.Add(new HeldLine(controlType, l.Debit, l.Credit, l.Memo));
            else
                remaining.Add(l);
        }

        var (revenue, receivable) = HeldTotals(held);

        if (revenue != 0)
        {
            var clearing = await SalesAwaitingDeliveryAsync(ct);
            // The sign picks the side: net revenue 100 credits the clearing account 100, while -40
            // debits it 40.
            remaining.Add(revenue > 0
                ? new JournalLineInput(clearing, 0m, revenue, null, "Billed, awaiting delivery")
                : new JournalLineInput(clearing, -revenue, 0m, null, "Billed, awaiting delivery"));
        }
        if (receivable != 0)
        {
            var goodsOut = await GoodsOutForDeliveryAsync(ct);
            remaining.Add(receivable > 0
                ? new JournalLineInput(goodsOut, receivable, 0m, null, "Goods out for delivery")
                : new JournalLineInput(goodsOut, 0m, -receivable, null, "Goods out for delivery"));
        }

        // This runs even when nothing was held, so an empty JSON array replaces any earlier value.
        invoice.DeferredPosting = JsonSerializer.Serialize(held);
        return remaining;
    }

    public async Task<DocumentLink?> GetDocumentLinkAsync(Guid? invoiceId, CancellationToken ct = default)
    {
        // A null id skips the query, and an unknown id also gives null through
        // FirstOrDefaultAsync.
        if (invoiceId is null) return null;
        var linked = invoiceId.Value;
        return await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == linked)
            .Select(i => new DocumentLink(i.Id, i.Number))
            .FirstOrDefaultAsync(ct);
    }
}
