using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Enums;
using PurchaseReturnEntity = BusinessPlatform.Domain.Purchases.PurchaseReturn;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Returns on the purchase side: listing, detail, creation (in a transaction retried on races)
/// and cancellation (in a transaction).</summary>
public sealed partial class PurchaseReturnService(
    AppDbContext db,
    INumberingService numbering,
    IInventoryService inventory,
    IJournalService journal,
    IBranchAccess branch,
    ISettingsService settings) : IPurchaseReturnService
{
    public async Task<PagedResult<PurchaseReturnDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var (_, all) = await branch.CurrentAsync(ct);
        var current = (await settings.CurrentAsync(ct)).BranchId;
        // Users without access to all branches see their current branch's returns plus returns
        // that have no branch.
        var q = db.Set<PurchaseReturnEntity>()
            .Where(r => all || r.BranchId == current || r.BranchId == null)
            .OrderByDescending(r => r.ReturnDate)
            .Select(r => new PurchaseReturnDto(r.Id, r.Code, r.PurchaseId, r.PurchasePurchaseCode, r.ReturnDate,
                r.PartyId, r.PartyNameSnapshot, r.GrandTotal, r.PayableCancelled, r.ContainerValue, r.Reference, r.Notes, r.Status));
        return await q.ToPageAsync(page, ct);
    }

    public async Task<Result<PurchaseReturnDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var dto = await db.Set<PurchaseReturnEntity>().AsNoTracking()
            .Where(r => r.Id == id)
            .Select(r => new PurchaseReturnDetailDto(r.Id, r.Code, r.PurchaseId, r.PurchasePurchaseCode, r.ReturnDate,
                r.PartyId, r.PartyNameSnapshot, r.GrandTotal, r.PayableCancelled, r.ContainerValue, r.Reference, r.Notes, r.Status,
                r.Lines.OrderBy(l => l.DisplayOrder).Select(l => new PurchaseReturnLineDto(l.Id, l.ProductId, l.ProductNameSnapshot,
                    l.VariantId, l.VariantNameSnapshot, l.UnitId, l.UnitNameSnapshot, l.Qty, l.UnitPrice, l.LineTotal, l.Description,
                    l.ContainerQty, l.ContainerValue, l.DisplayOrder)).ToList()))
            .FirstOrDefaultAsync(ct);
        // A missing id gives a NotFound result, not an exception.
        return dto is null ? Result<PurchaseReturnDetailDto>.Failure(Error.NotFound("PurchaseReturn", id)) : Result<PurchaseReturnDetailDto>.Success(dto);
    }

    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelCoreAsync(id, input, token), ct);

    public Task<Result<PurchaseReturnDto>> CreateAsync(CreatePurchaseReturn input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token => CreateCoreAsync(input, token), ct, 3);

    /// <summary>A return is removed: its inventory movements reverse, its supplier statement entries
    /// are cancelled and its posted journal is voided. Only active documents go.</summary>
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        var ret = await db.Set<PurchaseReturnEntity>().SingleOrDefaultAsync(r => r.Id == id, ct);
        if (ret is null) return Result.Failure(Error.NotFound("PurchaseReturn", id));
        if (ret.Status != DocumentStatus.Active)
            return Result.Failure(Error.Conflict("PurchaseReturn.NotActive", "Only an active return can be removed."));
        // This check runs before any reversal, so a return dated in a closed period is refused
        // with nothing changed.
        if (!await settings.CurrentPeriodMatchesAsync(ret.ReturnDate, ct))
            return Result.Failure(Error.Validation("PurchaseReturn.NotCurrentPeriod",
                "The return is from a previous accounting period; switch back to it before removing. Past periods are read-only."));

        // Stock is reversed first, and a failure returns before any statement entry or journal is
        // touched. The transaction in CancelAsync then discards whatever the inventory call had
        // already changed.
        var reverted = await inventory.ReverseByReferenceAsync(ReferenceType.PurchaseReturn, id, ret.ReturnDate, ct);
        if (reverted.IsFailure) return reverted.ToFailure();

        // The supplier's statement. A posted return leaves a receipt alongside its credit; removing the
        // return must take both.
        if (!ret.FadlOnHold && ret.Code is not null)
        {
            // Matching on the code, the id, active status and the exact description text picks out
            // only the two entries this return created. If the wording used when posting them
            // changes, these rows stop matching and stay active after cancellation.
            var partyTx = await db.Set<BusinessPlatform.Domain.Payments.PartyTransaction>()
                .Where(t => t.ReferenceNumber == ret.Code && t.ReferenceId == id && t.Status == DocumentStatus.Active
                    && ((t.Direction == TransactionDirection.In && t.TransactionType == TransactionType.Refund &&
                         t.Description == "Supplier refund for purchase return " + ret.Code) ||
                        (t.Direction == TransactionDirection.Out && t.TransactionType == TransactionType.DebitNote && t.Description == "Payment returned to supplier " + ret.Code)))
                .ToListAsync(ct);
            foreach (var t in partyTx) t.Status = DocumentStatus.Cancelled;
        }

        if (ret.Code is not null)
        {
            // Only a journal header still in Posted status is voided. A return without one, or
            // whose header is already voided, goes on to the status change without failing.
            var header = await db.Set<BusinessPlatform.Domain.Payments.FinancialTransaction>()
                .SingleOrDefaultAsync(t => t.Reference == ret.Code && t.ReferenceId == id
                    && t.TransactionType == TransactionType.Invoice && t.Status == DocumentStatus.Posted, ct);
            if (header is not null)
            {
                var voided = await journal.VoidEntryAsync(header.Id, ct);
                // Returning here leaves the statement entries cancelled only in the change
                // tracker. SaveChangesAsync is never reached, so the transaction ends without
                // those edits being persisted.
                if (voided.IsFailure) return Result.Failure(voided.Error!);
            }
        }

        // The link to the completed purchase is cleared so the deleted return no longer counts
        // against that purchase.
        ret.CompletedPurchaseId = null;
        ret.Status = DocumentStatus.Deleted;
        ret.UpdatedAt = DateTimeOffset.UtcNow;
        // This single save persists the return's new status together with the cancelled statement
        // entries.
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
