using System.Linq.Expressions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The warranty claim — the record that follows the unit through repair and
/// back out. A claim exists when a unit comes in, so the date it arrived
/// defaults to today, the serial is read through the serial ledger, and there
/// is at most one open claim per unit.
/// </summary>
internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    private async Task<Result<WarrantyClaimDto>> CreateCoreAsync(CreateWarrantyClaim input, CancellationToken ct)
    {
        var fault = input.Fault?.Trim() ?? "";
        if (fault.Length == 0)
            return Error.Validation("Say what is wrong with the unit.");
        // Measured after trimming, so surrounding spaces don't count toward the 500.
        if (fault.Length > 500)
            return Error.Validation("Keep the fault under 500 characters.");
        // Measured before trimming, unlike the fault; trimmed only when stored.
        if (input.Notes is { Length: > 1000 })
            return Error.Validation("Keep the notes under 1000 characters.");

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // Dates are compared with the business clock's today, not the server's, so late-evening
        // arrivals aren't refused.
        var received = input.ReceivedOn ?? today;   // default today; a future date is the keying error this refuses
        if (received > today)
            return Error.Validation("A unit can't be received in the future.");

        WarrantyRecord? record = null;
        if (input.WarrantyRecordId is { } rid)
        {
            record = await _db.WarrantyRecords.AsNoTracking().FirstOrDefaultAsync(w => w.Id == rid, ct);
            if (record is null)
                return Error.NotFound("That warranty was not found.");
        }

        // ---- the serial, cleaned the way every other number in the system is
        var typed = string.IsNullOrWhiteSpace(input.Serial) ? (string?)null : SerialLedger.Primary(input.Serial);

        if (record is null && typed is not null)
        {
            // Only two rows are fetched, which is enough to tell one match from several.
            // Warranties on cancelled sales are skipped, so a resold unit resolves to its live
            // sale.
            var matches = await _db.WarrantyRecords.AsNoTracking()
                .Where(w => w.Serial != null && w.Serial.ToUpper() == typed)
                .Where(w => input.ProductId == null || w.ProductId == input.ProductId)
                .Where(w => _db.SalesInvoices.Any(i => i.Id == w.SalesInvoiceId &&
                                                       (int)i.Status != (int)DocumentStatus.Cancelled))
                .OrderByDescending(w => w.StartDate)
                .Take(2)
                .ToListAsync(ct);

            // Nothing under the typed number: read it through the serial
            // ledger of the item the caller named.
            if (matches.Count == 0 && input.ProductId is { } pid0)
            {
                var owners0 = await SerialLedger.ResolveAsync(_db, pid0, [typed], ct);
                // ResolveAsync is given a one-element list, and only its first result is used as
                // the serial to search under that item.
                var first = owners0[0];
                matches = await _db.WarrantyRecords.AsNoTracking()
                    .Where(w => w.ProductId == pid0 && w.Serial != null && w.Serial.ToUpper() == first)
                    .Where(w => _db.SalesInvoices.Any(i => i.Id == w.SalesInvoiceId &&
                                                           (int)i.Status != (int)DocumentStatus.Cancelled))
                    .OrderByDescending(w => w.StartDate)
                    .Take(2)
                    .ToListAsync(ct);
            }

            // Still nothing: the typed number may be the unit's second serial.
            if (matches.Count == 0)
            {
                // This search is not limited by item, so a second serial shared by two items can
                // return two matches here.
                matches = await _db.WarrantyRecords.AsNoTracking()
                    .Where(w => w.Serial != null)
                    .Where(w => _db.ProductSerials.Any(u => u.ProductId == w.ProductId
                        && u.Serial.ToUpper() == w.Serial.ToUpper()
                        && u.Serial2 != null && u.Serial2.ToUpper() == typed))
                    .Where(w => _db.SalesInvoices.Any(i => i.Id == w.SalesInvoiceId &&
                                                           (int)i.Status != (int)DocumentStatus.Cancelled))
                    .OrderByDescending(w => w.StartDate)
                    .Take(2)
                    .ToListAsync(ct);
            }

            if (matches.Count > 1 && input.ProductId is null)
            {
                return Error.Validation($"More than one item has the number {typed}. Pick the warranty from the lookup.");
            }
            record = matches.FirstOrDefault();
        }

        Guid partyId;
        Guid productId;
        Guid? variantId;
        string serial;
        if (record is not null)
        {
            // The sale is checked again even for a warranty picked by id, because that path never
            // passed the cancelled-sale filter.
            var inv = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == record.SalesInvoiceId)
                .Select(i => new { i.PartyId, i.Status })
                .FirstOrDefaultAsync(ct);
            if (inv is null || inv.Status == DocumentStatus.Cancelled)
                return Error.Conflict("That sale was cancelled, so its warranty no longer stands.");

            partyId = inv.PartyId;
            productId = record.ProductId;
            variantId = record.VariantId;
            // Falls back to the typed number when the warranty has no serial; the length checks
            // below catch the empty case.
            serial = record.Serial ?? typed ?? "";
        }
        else
        {
            // Without a warranty the caller must supply customer, item and serial together. Such a
            // claim is always marked out of warranty.
            if (input.PartyId is not { } givenParty || input.ProductId is not { } givenProduct || typed is null)
                return Error.Validation("Pick the unit's warranty, or give the customer, the item and the serial number.");

            partyId = givenParty;
            productId = givenProduct;
            variantId = input.VariantId;
            serial = typed;
        }

        if (serial.Length == 0)
            return Error.Validation("A claim needs the unit's serial number.");
        if (serial.Length > 120)
            return Error.Validation("The serial number is too long.");

        if (!await _db.PartiesForDocuments.AnyAsync(p => p.Id == partyId, ct))
            return Error.Validation("Customer not found.");
        if (!await _db.Products.AnyAsync(p => p.Id == productId, ct))
            return Error.Validation("Item not found.");

        var vendorId = input.VendorPartyId;
        // The vendor is optional; it is checked only when one is given.
        if (vendorId is { } v && !await IsVendorAsync(v, ct))
            return Error.Validation("Pick a supplier as the vendor.");

        // One claim per unit in flight. A second arrival of the same unit is
        // almost always a keying double, and where it is not there is one
        // record to look at.
        var opened = await _db.WarrantyClaims.AsNoTracking()
            .Where(c => c.ProductId == productId && c.Serial == serial
                     && (c.Status == WarrantyClaimStatus.Received
                         || c.Status == WarrantyClaimStatus.SentToVendor
                         || c.Status == WarrantyClaimStatus.BackFromVendor))
            .Select(c => c.Number)
            .FirstOrDefaultAsync(ct);
        // The duplicate check matches the serial exactly as it will be stored, so it must run
        // after the serial is settled above.
        if (opened is not null)
        {
            return Error.Conflict($"Claim {opened} is already open on {serial}.");
        }

        // Out of warranty when nothing covers it: no record, the record's
        // window ended before the unit came in, or it has no end date and is
        // not a lifetime warranty.
        bool outOfWarranty = record is null || (record.EndDate is { } end && end < received)
            || (record.EndDate is null && record.Unit != WarrantyUnit.Lifetime);

        // The number is drawn before the save. If the save fails, that number may go unused.
        var claim = new WarrantyClaim
        {
            Number = await _numbering.NextAsync("WC", received, ct),
            WarrantyRecordId = record?.Id,
            PartyId = partyId,
            ProductId = productId,
            VariantId = variantId,
            Serial = serial,
            Fault = fault,
            ReceivedOn = received,
            ExpectedOn = input.ExpectedOn,
            Status = WarrantyClaimStatus.Received,
            VendorPartyId = input.VendorPartyId,
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            OutOfWarranty = outOfWarranty,
        };

        _db.WarrantyClaims.Add(claim);

        // Two claims saved at once on the same unit both pass the check above; the guarded save
        // turns that clash into this conflict message.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "Another claim was opened on this unit at the same moment. Reload and check.", ct);
        if (saved.IsFailure) return saved.Error;

        // The DTO is built from the saved entity, so values set during the save come back to the
        // caller.
        return Result.Success(await ToDtoAsync(claim, ct));
    }
}
