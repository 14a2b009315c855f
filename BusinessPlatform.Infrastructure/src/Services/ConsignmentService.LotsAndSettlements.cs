/*
 * Lists consignment lots and settlements one page at a time, limited to what the current caller
 * may see. Each method first resolves the caller's branch access. It then applies branch and
 * supplier limits, adds the caller's own filters, counts the matching rows and fetches one page,
 * newest first. Callers without cost-and-finance rights see only their own supplier's records and
 * get zero in every money and count field.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.ConsignmentPdf;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Целостные сценарии консигнации: разборы с полным созданием/обновлением лотов, сводки, отчёты.</summary>
public sealed partial class ConsignmentService(AppDbContext db, IDocumentNumberAllocator numbers,
    IBranchAccessResolver access, IConsignmentPdfGenerator pdf) : IConsignmentService
{
    public async Task<PagedResult<LotListItem>> GetLotsAsync(LotFilter f, PageRequest page, CancellationToken ct)
    {
        BranchAccess a = await access.GetCurrentAsync(ct);
        var q = BranchVisibility.Apply(db.ConsignmentLots.AsNoTracking(), a);
        // Without finance rights, f.SupplierId is ignored and rows are pinned to the caller's
        // supplier partner. With those rights, f.SupplierId narrows the list only when it is set.
        if (!a.CanSeeCostAndFinance)
            q = q.Where(x => x.SupplierId == a.SupplierPartnerId);
        else if (f.SupplierId is { } sup) q = q.Where(x => x.SupplierId == sup);
        if (f.Status is { } st) q = q.Where(x => x.Status == st);
        if (f.BranchId is { } br) q = q.Where(x => x.SourceBranchId == br);
        if (f.FromDate is { } fd) q = q.Where(x => x.ReceivedDate >= fd);
        if (f.ToDate is { } td) q = q.Where(x => x.ReceivedDate <= td);
        // Search runs only for finance users, so others' search text is dropped. The trimmed text
        // is wrapped in wildcards, so "ab" becomes "%ab%" and matches anywhere, ignoring case, in
        // the internal number, the supplier lot number or the supplier name.
        if (a.CanSeeCostAndFinance && !string.IsNullOrWhiteSpace(f.Search))
        {
            string mask = "%" + f.Search.Trim() + "%";
            q = q.Where(x => EF.Functions.ILike(x.InternalNumber, mask) ||
                EF.Functions.ILike(x.SupplierLotNumber, mask) || EF.Functions.ILike(x.Supplier.Name, mask));
        }
        // Counting before Skip/Take makes Total cover every filtered row, not just this page.
        int total = await q.CountAsync(ct);
        // Finance fields are still filled, with 0 when hidden, so the item shape stays the same
        // for every caller.
        var rows = await q.OrderByDescending(x => x.CreatedAt).Skip(page.Skip).Take(page.PageSize).Select(x => new LotListItem
        {
            Id = x.Id, InternalNumber = x.InternalNumber, SupplierLotNumber = x.SupplierLotNumber, SupplierName = x.Supplier.Name,
            SourceBranch = x.SourceBranch.Name, ReceivedDate = x.ReceivedDate, DocumentStatus = x.DocumentStatus, Status = x.Status, IsManual = x.IsManual,
            DeclaredCost = a.CanSeeCostAndFinance ? x.DeclaredCost : 0, CurrentValue = a.CanSeeCostAndFinance ? x.CurrentValue : 0m,
            TraySoldCount = a.CanSeeCostAndFinance ? x.TraySoldCount : 0,
        }).ToListAsync(ct);
        return new PagedResult<LotListItem> { Page = page.Page, PageSize = page.PageSize, Total = total, Items = rows };
    }

    public async Task<PagedResult<SettlementListItem>> GetSettlementsAsync(DateOnly? from, DateOnly? to, int? supplierId, Guid? branchId, PageRequest page, CancellationToken ct)
    {
        BranchAccess a = await access.GetCurrentAsync(ct);
        // Manual settlements never appear in this list.
        var q = db.ConsignmentSettlements.AsNoTracking().Where(x => !x.IsManual);
        // In Branch mode the current branch wins and the branchId argument is ignored. Otherwise a
        // given branchId keeps only settlements linked to that branch.
        if (a.AccessMode == BranchAccessMode.Branch) q = q.Where(x => x.Branches.Any(b => b.Id == a.CurrentBranchId));
        else if (branchId is not null) q = q.Where(x => x.Branches.Any(b => b.Id == branchId.Value));
        if (!a.CanSeeCostAndFinance) q = q.Where(x => x.SupplierId == a.SupplierPartnerId);
        else if (supplierId is not null) q = q.Where(x => x.SupplierId == supplierId);
        // Both bounds are UTC days and inclusive: from 2 March starts at 00:00 UTC, and to 2 March
        // ends at the last tick of that day.
        if (from is not null) q = q.Where(x => x.CreatedAt >= new DateTimeOffset(from.Value.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));
        if (to is not null) q = q.Where(x => x.CreatedAt <= new DateTimeOffset(to.Value.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero));
        int total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(x => x.CreatedAt).Skip(page.Skip).Take(page.PageSize).Select(x => new SettlementListItem
        {
            Id = x.Id, Number = x.Number, CreatedAt = x.CreatedAt, SupplierName = x.Supplier.Name,
            BranchNames = string.Join(", ", x.Branches.Select(b => b.Name)), DocumentStatus = x.DocumentStatus,
            SoldAmount = a.CanSeeCostAndFinance ? x.SoldAmount : 0m, SupplierCredit = a.CanSeeCostAndFinance ? x.SupplierCredit : 0m,
            ReturnedAmount = a.CanSeeCostAndFinance ? x.ReturnedAmount : 0m,
        }).ToListAsync(ct);
        return new PagedResult<SettlementListItem> { Page = page.Page, PageSize = page.PageSize, Total = total, Items = rows };
    }
}
