/*
 * Lists warranty claims a page at a time and opens new ones. ListAsync reads each claim with its
 * customer's English name, counts all rows, orders and pages them, then looks up store codes for
 * that page in one extra query. OpenAsync checks the input, saves the new claim, has the warranty
 * service assign its sequence, saves again and returns the claim read back through GetAsync.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;
internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    public async Task<PagedResult<WarrantyClaimListItem>> ListAsync(
        PageRequest page,
        CancellationToken ct = default)
    {
        var q = db.WarrantyClaims.AsNoTracking()
            .Select(c => new
            {
                c.Id,
                c.ClaimReference,
                c.CustomerId,
                CustomerName = db.Customers
                    .Where(x => x.Id == c.CustomerId)
                    .Select(x => x.LocalizedName!.English)
                    .FirstOrDefault(),
                c.SerialNumber,
                c.ReportedAt,
                c.ReportedStoreId,
                c.Status,
                c.ResolvedAt,
                c.ConsumedResourceId,
                c.DirectFailurePropagated,
            });

        // The count runs on the unpaged query, so it covers every claim and not just this page.
        var total = await q.CountAsync(ct);
        // Ordering by Id after ReportedAt gives claims reported at the same time a fixed order, so
        // consecutive pages neither repeat nor skip rows.
        var rows = await q
            .OrderByDescending(c => c.ReportedAt).ThenBy(c => c.Id)
            .Skip(page.Skip).Take(page.Take)
            .ToListAsync(ct);

        // Resolve reporting-store codes in a second pass
        // rather than a live Stores join.
        var storeIds = rows.Select(r => r.ReportedStoreId).Distinct().ToList();
        // An empty page skips the database call; otherwise one query fetches the codes for this
        // page's distinct store ids.
        var storeLookup = storeIds.Count == 0
                ? new Dictionary<Guid, string>()
                : await db.Stores.AsNoTracking()
                    .Where(s => storeIds.Contains(s.Id))
                    .ToDictionaryAsync(s => s.Id, s => s.Code, ct);

        var items = rows.Select(r =>
            {
                // When a store id has no match, storeCode stays null and the item carries no code.
                storeLookup.TryGetValue(r.ReportedStoreId, out var storeCode);
                return new WarrantyClaimListItem(r.Id, r.ClaimReference, r.CustomerId,
                    r.CustomerName, r.SerialNumber, r.ReportedAt, r.ReportedStoreId,
                    storeCode, r.Status, r.ResolvedAt, r.ConsumedResourceId,
                    r.DirectFailurePropagated);
            })
            .ToList();

        return new PagedResult<WarrantyClaimListItem>(items, total, page.Page, page.PageSize);
    }
    public async Task<Result<WarrantyClaimDto>> OpenAsync(
        OpenWarrantyClaimInput input, CancellationToken ct = default)
    {
        // The customer is mandatory.
        if (input.CustomerId == Guid.Empty)
            return Result<WarrantyClaimDto>.Fail(Errors.Validation,
                ("customerMasterId", "A warranty claim must be linked to a customer."));
        // A null, empty or whitespace-only serial number is rejected; a valid one is stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(input.SerialNumber))
            return Result<WarrantyClaimDto>.Fail(
                Errors.Validation, ("serialNumber", "Please enter a valid serial number."));

        var claim = new WarrantyClaim
        {
            CustomerId = input.CustomerId,
            SerialNumber = input.SerialNumber.Trim(),
            ReportedAt = input.ReportedAt.ToUniversalTime(),
            ReportedStoreId = input.ReportedStoreId,
            Description = input.Description,
            Evidences = input.Evidences,
            FileIds = input.FileIds,
        };
        db.WarrantyClaims.Add(claim);
        // The claim is saved before the sequence is assigned, and the second save stores what that
        // call changes.
        await db.SaveChangesAsync(ct);
        await warranty.AssignClaimSequenceAsync(claim, ct);
        await db.SaveChangesAsync(ct);

        // The result comes from GetAsync reading the saved claim, not from the in-memory entity.
        return await GetAsync(claim.Id, ct);
    }
}
