/*
 * Builds the read-only detail view of a warranty claim. It runs separate untracked lookups for the
 * customer, product, variant name, vendor, warranty record, invoice and second serial, then packs
 * the results with the claim's own fields into one DTO. The queries run one after another on the
 * shared _db context, and a missing row yields null rather than an error. The invoice lookup
 * depends on the warranty record fetched before it.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    /// <summary>
    /// Builds the detail view of a claim, together with the names and numbers
    /// of the customer, product, vendor, warranty record and invoice it refers to.
    /// </summary>
    private async Task<WarrantyClaimDto> ToDtoAsync(WarrantyClaim c, CancellationToken ct)
    {
        // If the customer is not found, its name shows as "—" and its phone as null.
        var party = await _db.PartiesForDocuments.AsNoTracking()
            .Where(p => p.Id == c.PartyId)
            .Select(p => new { p.Name, p.Phone })
            .FirstOrDefaultAsync(ct);

        var product = await _db.Products.AsNoTracking()
            .Where(p => p.Id == c.ProductId)
            .Select(p => new { p.Name, p.SerialLabel, p.Serial2Label })
            .FirstOrDefaultAsync(ct);

        // The returned names are read only when the claim has a variant, and are keyed by that
        // variant's id.
        var variantNames = await VariantLineNames.LoadAsync(_db, [c.VariantId], ct);

        // This lookup only runs when the claim has a vendor id; otherwise the name stays null and
        // no query is made.
        string? vendorName = c.VendorPartyId is Guid vid
            ? await _db.PartiesForDocuments.AsNoTracking()
                .Where(p => p.Id == vid)
                .Select(p => p.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        var record = c.WarrantyRecordId is Guid rid
            ? await _db.WarrantyRecords.AsNoTracking()
                .Where(w => w.Id == rid)
                .Select(w => new { w.EndDate, w.SalesInvoiceId })
                .FirstOrDefaultAsync(ct)
            : null;

        // This query runs only if the warranty record was found, so a claim with no record id, or
        // a record id that matches no row, gets a null invoice number.
        string? invoiceNumber = record is null
            ? null
            : await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == record.SalesInvoiceId)
                .Select(i => i.Number)
                .FirstOrDefaultAsync(ct);

        // The second serial is looked up from stock, matching the claim's serial case-insensitively.
        string? serial2 = await _db.ProductSerials.AsNoTracking()
            .Where(u => u.ProductId == c.ProductId && u.Serial.ToUpper() == c.Serial.ToUpper())
            .Select(u => u.Serial2)
            .FirstOrDefaultAsync(ct);

        // The receivable amount is reported only while VendorOpen(c) holds and is 0 otherwise. The
        // serial labels come from the product lookup and are null if the product is missing.
        return new WarrantyClaimDto(
            c.Id,
            c.Number,
            c.Status,
            c.WarrantyRecordId,
            c.PartyId,
            party?.Name ?? "—",
            party?.Phone,
            c.ProductId,
            product?.Name ?? "—",
            c.VariantId,
            c.VariantId is Guid variantId ? variantNames.GetValueOrDefault(variantId) : null,
            c.Serial,
            serial2,
            c.Fault,
            c.ReceivedOn,
            c.ExpectedOn,
            c.VendorPartyId,
            vendorName,
            c.SentOn,
            c.BackOn,
            c.Resolution,
            c.ReplacementSerial,
            c.Notes,
            c.OutOfWarranty,
            record?.EndDate,
            record?.SalesInvoiceId,
            invoiceNumber,
            c.ReplacedFromStock,
            c.ReplacedOn,
            c.ReplacementCost,
            VendorOpen(c) ? c.ReceivableAmount : 0m,
            c.VendorUnitReceived,
            c.VendorUnitValue,
            c.VendorUnitSerial,
            c.VendorRejected,
            c.DeliveredOn,
            NextSteps(c),
            product?.SerialLabel,
            product?.Serial2Label);
    }
}
