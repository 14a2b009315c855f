using System.Linq.Expressions;
using System.Security.Claims;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Purchase-side invoicing — the inbound half of the Sales invoice flow.</summary>
public sealed partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Re-enters a purchase bill that cannot be edited in place, as one transaction — cancel
    /// the wrong bill and enter a corrected one. The second half is
    /// <see cref="CreateCoreAsync"/>; this wraps it under its own document lock.
    /// </summary>
    public async Task<Result<PurchaseDto>> ReEnterAsync(Guid id, CorrectPurchase input, CancellationToken ct = default)
    {
        var bill = input?.Purchase;
        if (bill is null) return Error.Validation("Send the corrected bill.");
        if (bill.ClientRef is not { } clientRef)
            return Error.Validation("A correction needs its own reference, so a retry can never enter two bills.");
        // Owner top-ups are refused here. They must be entered through Capital first.
        if (bill.OwnerTopUp is not null)
            return Error.Validation("সংশোধনের সময়ে মালিকের টাকা যোগ করা যাবে না — আগে Capital-এ গিয়ে যোগ করুন। Owner's money can't be added while correcting; add it from Capital first.");
        // A missing reason passes this check.
        if (input.Reason is { Length: > 150 })
            return Error.Validation("Keep the reason under 150 characters.");

        // Take the lock before reading the original, so two corrections of the same bill run one
        // after the other and the second sees the first one's status and links.
        await _db.LockDocumentAsync("purchase", id, ct);

        var original = await _db.Purchases.AsNoTracking().Where(p => p.Id == id).Select(p => new
        {
            p.Number,
            p.Status,
            p.Date,
            p.CreatedAtUtc,
            p.BusinessId,
            p.BranchId,
            p.WarehouseId,
            p.ReplacedByPurchaseId,
        }).FirstOrDefaultAsync(ct);
        if (original is null) return Error.NotFound("Purchase not found.");
        var branchGuard = await _branch.GuardDocumentAsync(original.BranchId, ct);
        if (branchGuard is not null) return branchGuard.Value;

        // A retry with the same reference returns the bill it already entered instead of failing.
        // The reference only counts as a retry when that bill replaces this one. On any other bill
        // it is a conflict.
        var back = await _db.Purchases.AsNoTracking().Where(p => p.ClientRef == clientRef)
            .Select(p => new { p.Id, p.ReplacesPurchaseId }).FirstOrDefaultAsync(ct);
        if (back is not null)
            return back.ReplacesPurchaseId == id
                ? await GetAsync(back.Id, ct)
                : Error.Conflict("That reference already belongs to another bill. Reload and try again.");

        // This comes after the reference lookup on purpose: a retried request has already
        // cancelled the original, and it should get its bill back rather than this conflict.
        if (original.Status == DocumentStatus.Cancelled)
        {
            // Already corrected once (the retry case), or simply cancelled outright — say
            // which, so the caller knows whether to go and open the corrected bill.
            if (original.ReplacedByPurchaseId is { } keptId)
            {
                var kept = await LinkAsync(keptId, ct);
                return Error.Conflict($"Purchase {original.Number} was already corrected as {kept?.Number}. Open that bill instead.");
            }
            return Error.Conflict($"Purchase {original.Number} is cancelled, so there is nothing to correct.");
        }
        if (original.Status == DocumentStatus.Draft)
            return Error.Validation("A draft isn't posted yet. Open it and finish it instead.");

        var closed = await ChangeWindow.CheckAsync(
            _db, original.Date, original.CreatedAtUtc,
            $"purchase {original.Number}", "corrected", ct);
        if (closed is not null) return closed.Value;
        // Refuse the correction when the original's date falls in a period whose books are locked,
        // even if the change window allowed it.
        if (await BooksLock.CheckAsync(_db, original.BusinessId, original.Date, ct) is not null)
            return Error.Conflict(
                "This bill is in a period that has been closed, so it can't be corrected. Enter a purchase return or a new bill dated today.");

        var receipted = await _db.PurchaseLines.AsNoTracking()
            .Where(l => l.PurchaseId == id && (l.MfgDate != null || l.ExpiryDate != null))
            .Select(l => new { l.ProductId, l.VariantId, l.BatchNo, l.MfgDate, l.ExpiryDate }).ToListAsync(ct);
        // When the original has several dated lines for the same product, variant and batch, the
        // first one's dates are the ones carried over.
        var dated = receipted
            .GroupBy(l => (l.ProductId, l.VariantId, l.BatchNo))
            .ToDictionary(g => g.Key, g => g.First());
        // Keep the date and the warehouse: the original is cancelled in this same
        // transaction, so its stock is still on hand and the replacement should land where it was.
        bill = bill with
        {
            Date = original.Date,
            WarehouseId = bill.WarehouseId ?? original.WarehouseId,
            Lines = bill.Lines?
                .Select(l => dated.TryGetValue((l.ProductId, l.VariantId, l.BatchNo), out var d)
                    ? l with { MfgDate = d.MfgDate, ExpiryDate = d.ExpiryDate }
                    : l)
                .ToList() ?? new List<PurchaseLineInput>(),
        };
        // Re-key the corrected lines from the bill's own record — never from what the
        // caller typed. The original is cancelled later in this same transaction, so its
        // receipts still count here.
        var held = await SerialLedger.HeldByAsync(_db, null, id, ct);
        // Re-keying only happens when something still holds the original's stock. Otherwise the
        // lines go in as sent, apart from the dates above.
        if (held.Count > 0)
        {
            // The base factors come from the original bill, so the re-keyed quantities match what
            // was actually received.
            var factors = await BaseFactorsAsync(id, ct);
            bill = bill with
            {
                Lines = bill.Lines.Select(PurchaseReceipts.Rekeyed(held, factors)).ToList(),
            };
        }
        // A reason of only whitespace counts as no reason.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        // Cancel before creating, so the original's stock and receipts are released before the
        // corrected bill takes them up. The cancel note is "corrected", plus the reason when one
        // was given.
        var cancelled = await CancelCoreAsync(id, new CancelDocument(reason is null ? "corrected" : $"corrected, {reason}"), ct);
        if (cancelled.IsFailure) return cancelled.Error;
        var created = await CreateCoreAsync(bill, ct);
        if (created.IsFailure) return created.Error;

        var newId = created.Value.Id;
        // Make sure the bill returned is a live bill carrying this request's reference before
        // linking anything to it. Otherwise the request ends as a conflict.
        if (newId != id && !await _db.Purchases.AsNoTracking().AnyAsync(p => p.Id == newId && p.ClientRef == clientRef && p.Status != DocumentStatus.Cancelled, ct))
            return Error.Conflict("The corrected bill could not be entered, so nothing was changed. Reload and try again.");
        // The two bills point at each other: which bill this one replaces, and which bill
        // the original became.
        var record = await _db.Purchases.FirstAsync(p => p.Id == newId, ct);
        var replaced = await _db.Purchases.FirstAsync(p => p.Id == id, ct);
        record.ReplacesPurchaseId = id;
        replaced.ReplacedByPurchaseId = newId;
        // The corrected bill keeps the original's age.
        record.CreatedAtUtc = original.CreatedAtUtc;
        record.CorrectedAtUtc = DateTimeOffset.UtcNow;
        // A collision is a conflict report, not an error page (see ConcurrencySafeSave).
        var saved = await _db.SaveGuardedAsync("This purchase was changed by someone else while it was being corrected, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return await GetAsync(newId, ct);
    }
}
