/*
 * Builds one page of warranty claims for a list view. It filters by status keyword and
 * received-date range, joins party and product names, applies free-text search, counts, sorts
 * newest first and pages. Vendor names and variant labels are then loaded only for the claims on
 * that page and merged into each list item.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    public async Task<PagedResult<WarrantyClaimListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var q = _db.WarrantyClaims.AsNoTracking();
        // A null, blank or unrecognised filter leaves every status in; "open" matches Received,
        // SentToVendor and BackFromVendor together.
        q = (page.Filter ?? "").Trim().ToLowerInvariant() switch
        {
            "received" => q.Where(c => c.Status == WarrantyClaimStatus.Received),
            "sent" => q.Where(c => c.Status == WarrantyClaimStatus.SentToVendor),
            "back" => q.Where(c => c.Status == WarrantyClaimStatus.BackFromVendor),
            "delivered" => q.Where(c => c.Status == WarrantyClaimStatus.Delivered),
            "rejected" => q.Where(c => c.Status == WarrantyClaimStatus.Rejected),
            "open" => q.Where(c => c.Status == WarrantyClaimStatus.Received || c.Status == WarrantyClaimStatus.SentToVendor || c.Status == WarrantyClaimStatus.BackFromVendor),
            _ => q,
        };
        // Both date bounds are inclusive, and either may be given alone.
        if (page.From is { } from) q = q.Where(c => c.ReceivedOn >= from);
        if (page.To is { } to) q = q.Where(c => c.ReceivedOn <= to);
        // These are inner joins, so a claim whose party or product has no matching row is left out
        // of both the count and the page.
        var rows = q.Join(_db.PartiesForDocuments.AsNoTracking(), c => c.PartyId, p => p.Id,
                     (c, p) => new { C = c, PartyName = p.Name, Phone = p.Phone })
            .Join(_db.Products.AsNoTracking(), r => r.C.ProductId, prod => prod.Id,
                  (r, prod) => new { r.C, r.PartyName, r.Phone, Product = prod.Name });
        // Free-text search: claim no, serial (also the second serial of the
        // matching product unit), party name/phone and product name.
        foreach (var pat in SearchTerms.Patterns(page.Search))
            rows = rows.Where(x =>
                EF.Functions.ILike(x.C.Number, pat, "\\")
                || EF.Functions.ILike(x.C.Serial, pat, "\\")
                || _db.ProductSerials.Any(u => u.ProductId == x.C.ProductId
                                              && u.Serial.ToUpper() == x.C.Serial.ToUpper()
                                              && u.Serial2 != null && EF.Functions.ILike(u.Serial2, pat, "\\"))
                || EF.Functions.ILike(x.PartyName, pat, "\\")
                || (x.Phone != null && EF.Functions.ILike(x.Phone, pat, "\\"))
                || EF.Functions.ILike(x.Product, pat, "\\"));
        // Each search pattern adds its own Where, so a row must match every term. The total is
        // counted before Skip/Take, so it covers all matches and not just this page.
        var total = await rows.CountAsync(ct);
        // Sorting by Number after ReceivedOn gives claims received at the same moment a fixed
        // order, so they do not shift between pages.
        var list = await rows.OrderByDescending(x => x.C.ReceivedOn).ThenByDescending(x => x.C.Number)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        // Vendor ids are deduplicated so the vendor names for the page come from a single query.
        var vendorIds = list.Where(r => r.C.VendorPartyId.HasValue)
            .Select(r => r.C.VendorPartyId!.Value).Distinct().ToList();
        var vendors = await _db.PartiesForDocuments.AsNoTracking().Where(p => vendorIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var variants = await VariantLineNames.LoadAsync(_db, list.Select(r => r.C.VariantId), ct);
        return new PagedResult<WarrantyClaimListItem>(list.Select(r =>
        {
            var vid = r.C.VendorPartyId;
            // The vendor name is null when the claim has no vendor or the vendor id is missing
            // from the lookup.
            return new WarrantyClaimListItem(r.C.Id, r.C.Number, r.C.Status, r.C.ReceivedOn, r.C.ExpectedOn,
                r.PartyName, r.Product, variants.GetValueOrDefault(r.C.VariantId ?? Guid.Empty), r.C.Serial, r.C.Fault,
                vid is { } vv ? vendors.GetValueOrDefault(vv) : null, r.C.OutOfWarranty, r.C.ReplacedFromStock, VendorOpen(r.C));
        }).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }
}
