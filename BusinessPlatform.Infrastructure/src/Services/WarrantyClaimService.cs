using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The warranty-claim service: the claims register, sending a faulty unit to the vendor,
/// handing over a replacement from stock and recording the vendor's answer, with the
/// stock and journal postings each of those steps needs.
/// </summary>
internal sealed partial class WarrantyClaimService(AppDbContext _db, INumberingService _numbering, IInventoryService _inventory, IJournalService _journal, IBranchAccess branch) : IWarrantyClaimService
{
    /// <summary>
    /// The name of the document lock that keeps two actions on the same claim from running at once.
    /// </summary>
    private const string LockKind = "warranty-claim";

    /// <summary>
    /// Finds the sale a claim can be raised on, by what the customer is holding -- the
    /// invoice number, or the phone the sale was made to. Most recent first, so the
    /// counter sees the sale the customer means before an older one that shares the
    /// phone.
    /// </summary>
    public async Task<IReadOnlyList<WarrantyLookupItem>> LookupAsync(string query, CancellationToken ct)
    {
        // A null or blank query returns nothing rather than every sale.
        var term = (query ?? "").Trim();
        if (term.Length == 0)
        {
            return [];
        }

        // Warranties of live (not cancelled) sales, with the invoice and item they came from.
        var rows = _db.WarrantyRecords.AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking().Where(i => (int)i.Status != (int)DocumentStatus.Cancelled),
                w => w.SalesInvoiceId, i => i.Id, (w, i) => new { W = w, i.Number, i.PartyId })
            .Join(_db.Products.AsNoTracking(), r => r.W.ProductId, p => p.Id,
                (r, p) => new { r.W, r.Number, r.PartyId, Product = p.Name, p.Sku });
        var patterns = SearchTerms.Patterns(term);
        // Serial, item and code (item code or invoice number) matches come first ...
        var byItem = rows;
        foreach (var pat in patterns)
            byItem = byItem.Where(x => (x.W.Serial != null && EF.Functions.ILike(x.W.Serial, pat, "\\"))
                || EF.Functions.ILike(x.Product, pat, "\\")
                || (x.Sku != null && EF.Functions.ILike(x.Sku, pat, "\\"))
                || EF.Functions.ILike(x.Number, pat, "\\"));
        var hits = await byItem.OrderByDescending(x => x.W.StartDate).Take(20).ToListAsync(ct);
        // ... then the warranties of parties whose name or phone matches.
        var parties = _db.PartiesForDocuments.AsNoTracking();
        foreach (var pat in patterns)
            parties = parties.Where(p => EF.Functions.ILike(p.Name, pat, "\\") || (p.Phone != null && EF.Functions.ILike(p.Phone, pat, "\\")));
        var partyIds = parties.Select(p => p.Id);
        hits.AddRange(await rows.Where(x => partyIds.Contains(x.PartyId))
            .OrderByDescending(x => x.W.StartDate).Take(20).ToListAsync(ct));
        hits = hits.DistinctBy(x => x.W.Id).Take(20).ToList();
        if (hits.Count == 0) return [];

        var ids = hits.Select(x => x.PartyId).Distinct().ToList();
        var people = await _db.PartiesForDocuments.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.Phone }, ct);
        var variants = await VariantLineNames.LoadAsync(_db, hits.Select(x => x.W.VariantId), ct);
        var recordIds = hits.Select(x => x.W.Id).ToList();
        // The claim still open on each warranty, so the desk opens it rather than a second one.
        var open = await _db.WarrantyClaims.AsNoTracking()
            .Where(c => c.WarrantyRecordId != null && recordIds.Contains(c.WarrantyRecordId.Value)
                && (c.Status == WarrantyClaimStatus.Received || c.Status == WarrantyClaimStatus.SentToVendor || c.Status == WarrantyClaimStatus.BackFromVendor))
            .Select(c => new { RecordId = c.WarrantyRecordId!.Value, c.Id, c.Number }).ToListAsync(ct);
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;

        var result = new List<WarrantyLookupItem>(hits.Count);
        foreach (var x in hits)
        {
            var party = people.GetValueOrDefault(x.PartyId);
            var o = open.FirstOrDefault(r => r.RecordId == x.W.Id);
            // A lifetime warranty has no end date and is always in force.
            var lifetime = x.W.EndDate is null && x.W.Unit == WarrantyUnit.Lifetime;
            var serial2 = x.W.Serial is null ? null : await _db.ProductSerials.AsNoTracking()
                .Where(u => u.ProductId == x.W.ProductId && u.Serial.ToUpper() == x.W.Serial.ToUpper())
                .Select(u => u.Serial2).FirstOrDefaultAsync(ct);
            result.Add(new WarrantyLookupItem(x.W.Id, x.W.SalesInvoiceId, x.Number, x.PartyId, party?.Name ?? "—", party?.Phone,
                x.W.ProductId, x.Product, x.W.VariantId, x.W.VariantId is { } v ? variants.GetValueOrDefault(v) : null,
                x.W.Serial, serial2, x.W.StartDate, x.W.EndDate, lifetime, lifetime || x.W.EndDate >= today,
                o?.Id, o?.Number));
        }
        return result;
    }

    public async Task<Result<WarrantyClaimDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var c = await _db.WarrantyClaims.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return c is null ? Error.NotFound("Claim not found.") : Result.Success(await ToDtoAsync(c, ct));
    }

    /// <summary>Whether the vendor still owes the store a unit -- a replacement went out and nothing has answered yet.</summary>
    private static bool VendorOpen(WarrantyClaim c) =>
        c.ReplacedFromStock && c.ReceivableAmount > 0 && !c.VendorUnitReceived && !c.VendorRejected;

    /// <summary>
    /// The buttons the screen should offer for the claim in its current state.
    /// </summary>
    private static List<string> NextSteps(WarrantyClaim c)
    {
        var steps = new List<string>();
        // "Open" means still in the store's hands. Delivered and Rejected claims offer only
        // the vendor follow-ups and the undo actions below.
        var open = c.Status is WarrantyClaimStatus.Received or WarrantyClaimStatus.SentToVendor or WarrantyClaimStatus.BackFromVendor;

        if (c.Status == WarrantyClaimStatus.Received) steps.Add("send");
        if (c.Status is WarrantyClaimStatus.Received or WarrantyClaimStatus.SentToVendor
            && !c.ReplacedFromStock) steps.Add("replace");
        if (c.Status == WarrantyClaimStatus.SentToVendor
            || (c.Status == WarrantyClaimStatus.Delivered && VendorOpen(c))) steps.Add("back");
        // Vendor rejection is offered only while a receivable is outstanding, which requires a
        // replacement to have been handed over.
        if (VendorOpen(c) && c.Status is WarrantyClaimStatus.SentToVendor or WarrantyClaimStatus.BackFromVendor or WarrantyClaimStatus.Delivered)
            steps.Add("vendor-reject");
        // A claim with the vendor can be delivered only after a replacement went out. Otherwise
        // the unit is still away.
        if (open && (c.Status != WarrantyClaimStatus.SentToVendor || c.ReplacedFromStock)) steps.Add("deliver");
        if (open && !c.ReplacedFromStock) steps.Add("reject");
        // A replacement can be undone only before the vendor answered either way. After that, the
        // vendor step must be undone first.
        if (c.ReplacedFromStock && open && !c.VendorUnitReceived && !c.VendorRejected) steps.Add("undo-replace");
        if (c.VendorUnitReceived) steps.Add("undo-vendor-receive");
        if (c.VendorRejected) steps.Add("undo-vendor-reject");
        return steps;
    }

    // -----------------------------------------------------------------
    // Create
    // -----------------------------------------------------------------

    public Task<Result<WarrantyClaimDto>> CreateAsync(CreateWarrantyClaim input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token => await Idempotency.IdempotentAsync(_db, input.ClientRef, "warranty.claim.create",
            async t => await CreateCoreAsync(input, t), token), ct);

    /// <summary>
    /// Checks the offered supplier is really one the store buys from -- a customer or a
    /// blank party slipping in here would make the receivable and the remit land on the
    /// wrong ledger.
    /// </summary>
    private Task<bool> IsVendorAsync(Guid id, CancellationToken ct) =>
        _db.Parties.AnyAsync(p => p.Id == id && (p.Kind == PartyKind.Vendor || p.Kind == PartyKind.Both), ct);

    // -----------------------------------------------------------------
    // Lifecycle actions
    // -----------------------------------------------------------------

    private async Task<WarrantyClaim?> LockAsync(Guid id, CancellationToken ct)
    {
        // The document lock is taken before the row is read, so two actions on the same claim see
        // each other's committed state rather than a stale copy.
        await UnitOfWork.LockDocumentAsync(_db, LockKind, id, ct);
        return await _db.WarrantyClaims.FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    private async Task<Result<WarrantyClaimDto>> SavedAsync(WarrantyClaim c, CancellationToken ct)
    {
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This claim was changed by someone else at the same moment. Reload it and try again.", ct);
        return saved.IsFailure ? saved.Error! : Result.Success(await ToDtoAsync(c, ct));
    }

    public Task<Result<WarrantyClaimDto>> SendToVendorAsync(Guid id, SendClaimToVendor input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var c = await LockAsync(id, token);
            if (c is null) return Error.NotFound("Claim not found.");

            // Sending again to the same vendor is answered with the claim as it stands.
            if (c.Status == WarrantyClaimStatus.SentToVendor && c.VendorPartyId == input.VendorPartyId)
                return Result.Success(await ToDtoAsync(c, token));

            if (c.Status != WarrantyClaimStatus.Received) return Error.Conflict("Only a claim just received can be sent to the vendor.");
            // The party must be a supplier or a Both party. Otherwise the receivable and remit
            // would post to a customer's ledger.
            if (!await IsVendorAsync(input.VendorPartyId, token)) return Error.Validation("Pick a supplier as the vendor.");

            var today = (await BusinessClock.TodayAsync(_db, token)).Date;
            c.VendorPartyId = input.VendorPartyId;
            c.SentOn = input.On ?? today;
            c.Status = WarrantyClaimStatus.SentToVendor;
            // Notes are appended to the existing notes, never replaced, and blank notes are
            // ignored.
            if (!string.IsNullOrWhiteSpace(input.Notes)) c.Notes = Append(c.Notes, input.Notes);
            return await SavedAsync(c, token);
        }, ct);

    public Task<Result<WarrantyClaimDto>> ReplaceFromStockAsync(Guid id, ReplaceClaimFromStock input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
            await Idempotency.IdempotentAsync(_db, input.ClientRef, "warranty.replace",
                async t => await ReplaceCoreAsync(id, input, t), token), ct);

    private async Task<Result<WarrantyClaimDto>> ReplaceCoreAsync(Guid id, ReplaceClaimFromStock input, CancellationToken ct)
    {
        var c = await LockAsync(id, ct);
        if (c is null) return Error.NotFound("Claim not found.");
        // A claim that already has a replacement is answered as it stands, so a repeated request
        // never posts a second sale or second entries.
        if (c.ReplacedFromStock) return Result.Success(await ToDtoAsync(c, ct));
        if (c.Status is WarrantyClaimStatus.Delivered or WarrantyClaimStatus.Rejected)
            return Error.Conflict("A claim that has been settled cannot take a replacement.");
        // An out-of-warranty unit is replaced only when the desk says so.
        if (c.OutOfWarranty && !input.AllowOutOfWarranty)
            return Error.Validation("This unit is out of warranty. Confirm to replace it from stock anyway.");

        // The claimed item itself unless another product is picked; the undo reads the same fields.
        var productId = input.ProductId ?? c.ProductId;
        var variantId = input.ProductId is null ? c.VariantId : input.VariantId;
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product is null) return Error.NotFound("Replacement product not found.");
        if (product.IsService) return Error.Validation("A service cannot be handed over as a replacement.");

        var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (warehouse.IsFailure) return Error.Validation("Pick the store the replacement leaves from.");
        var on = input.On ?? (await BusinessClock.TodayAsync(_db, ct)).Date;

        // A serial-tracked unit leaves the shelf by its number, handed to the customer without an invoice.
        string? serial = string.IsNullOrWhiteSpace(input.Serial) ? null : SerialLedger.Primary(input.Serial);
        if (product.IsSerialTracked)
        {
            if (serial is null) return Error.Validation("Type the serial number of the unit handed over.");
            var given = await SerialLedger.GiveAwayAsync(_db, productId, variantId, warehouse.Value, input.Serial!, ct);
            if (given.IsFailure) return given.Error;
        }

        // One unit leaves the shelf at its stock cost; the voucher ties the stock and journal entries for the undo.
        var voucherId = Guid.CreateVersion7();
        var issued = await _inventory.ApplyAsync(productId, variantId, warehouse.Value, null!, StockMovementType.AdjustmentOut,
            -1m, 0m, AllocationTargetType.WarrantyClaimReplace, voucherId, null, on, ct);
        if (issued.IsFailure) return issued.Error;
        var cost = Math.Round(issued.Value.CostAmount, 2, MidpointRounding.AwayFromZero);

        // In warranty the vendor owes the shop the unit (a receivable); out of warranty the cost is the shop's own.
        var claimOnVendor = !c.OutOfWarranty;
        if (cost > 0m)
        {
            var inventoryAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
            var debit = claimOnVendor ? await ReceivableAsync(ct) : await ExpenseAsync(ct);
            var posted = await _journal.PostAsync(on, JournalSource.Auto, AllocationTargetType.WarrantyClaimReplace, voucherId,
                $"Warranty claim {c.Number}: replacement from stock",
                [
                    new(debit, cost, 0m, claimOnVendor ? c.VendorPartyId : null, "Replacement given from stock"),
                    new(inventoryAccount, 0m, cost, null, "Replacement given from stock"),
                ], ct);
            if (posted.IsFailure) return posted.Error;
        }

        // The warranty now follows the unit the customer holds.
        await MoveWarrantyAsync(c, productId, variantId, serial, ct);

        c.ReplacedFromStock = true;
        c.ReplacedOn = on;
        c.ReplaceVoucherId = voucherId;
        c.ReplacementProductId = input.ProductId;
        c.ReplacementVariantId = input.ProductId is null ? null : input.VariantId;
        c.WarehouseId = warehouse.Value;
        c.ReplacementCost = cost;
        c.ReceivableAmount = claimOnVendor ? cost : 0m;
        c.ReplacementSerial = serial;

        return await SavedAsync(c, ct);
    }

    public Task<Result<WarrantyClaimDto>> BackFromVendorAsync(Guid id, ClaimBackFromVendor input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
            await Idempotency.IdempotentAsync(_db, input.ClientRef, "warranty.back",
                async t => await BackCoreAsync(id, input, t), token), ct);

    private async Task<Result<WarrantyClaimDto>> BackCoreAsync(Guid id, ClaimBackFromVendor input, CancellationToken ct)
    {
        var c = await LockAsync(id, ct);
        if (c is null) return Error.NotFound("Claim not found.");

        // A replay of the same answer is served as-is.
        if (c.VendorUnitReceived ||
            (c.Status == WarrantyClaimStatus.BackFromVendor && !input.ReceiveIntoStock))
        {
            return Result.Success(await ToDtoAsync(c, ct));
        }
        // A claim resolved by replacement can still record the vendor's answer while the vendor
        // owes a unit. That is the only route into this method besides WithVendor.
        var settlingReceipt = c.Status == WarrantyClaimStatus.Delivered && VendorOpen(c);
        if (c.Status != WarrantyClaimStatus.SentToVendor && !settlingReceipt)
            return Error.Conflict("The claim has not been sent to the vendor, or the vendor already answered.");
        if (c.VendorRejected) return Error.Conflict("The vendor already refused this claim.");

        var receive = input.ReceiveIntoStock;
        // Receiving into stock is allowed only while the vendor owes a unit. Otherwise there is no
        // receivable to clear against the incoming unit.
        if (receive && !VendorOpen(c))
        {
            return Error.Validation("No replacement was given from stock, so there is nothing to bring back into stock: the vendor's unit goes straight to the customer.");
        }

        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var on = input.On ?? today;

        if (receive)
        {
            // The unit taken in is the replacement product and variant when a replacement was
            // given. Otherwise it is the claimed product and variant.
            var productId = c.ReplacementProductId ?? c.ProductId;
            var variantId = c.ReplacementProductId is null ? c.VariantId : c.ReplacementVariantId;
            var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId ?? c.WarehouseId, ct);
            if (warehouse.IsFailure) return Error.Validation("Pick the store the unit goes into.");

            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
            // The unit comes in at what the vendor still owed for it.
            var value = c.ReceivableAmount;

            string? serial = null;
            if (product.IsSerialTracked)
            {
                if (string.IsNullOrWhiteSpace(input.Serial))
                    return Error.Validation("Type the serial number of the unit the vendor sent.");
                // The serial is checked against a quantity of 1 before it is received into the
                // serial ledger at the same value as the stock movement.
                var cleaned = SerialLedger.Clean([input.Serial], 1m, product.Name);
                if (cleaned.IsFailure) return cleaned.Error!;
                var returned = await SerialLedger.ReceiveAsync(_db, productId, variantId, warehouse.Value, cleaned.Value,
                    on, null, null, ct, value);
                if (returned.IsFailure) return returned.Error!;
                serial = SerialLedger.Primary(cleaned.Value[0]);
            }

            var voucherId = Guid.CreateVersion7();
            // Exactly one unit is taken in, whatever the claim's quantity. The movement is tied to
            // a fresh voucher id that the journal entry below shares.
            var applied = await _inventory.ApplyAsync(productId, variantId, warehouse.Value, null!, StockMovementType.AdjustmentIn,
                1m, value, AllocationTargetType.WarrantyClaimVendorReceive, voucherId, null, on, ct);
            if (applied.IsFailure) return applied.Error!;

            // Debit the stock and credit the vendor's receivable by the same value. Together
            // these close the receivable opened when the replacement was handed over.
            if (value > 0)
            {
                var account = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
                var receivable = await ReceivableAsync(ct);
                var post = await _journal.PostAsync(on, JournalSource.Auto, AllocationTargetType.WarrantyClaimVendorReceive, voucherId,
                    $"Warranty claim {c.Number}: vendor's unit into stock",
                    [
                        new JournalLineInput(account, value, 0m, null, "Vendor's unit received"),
                        new JournalLineInput(receivable, 0m, value, c.VendorPartyId, "Vendor made good the replacement"),
                    ], ct);
                if (post.IsFailure) return post.Error!;
            }

            c.VendorUnitReceived = true;
            c.VendorUnitValue = value;
            c.VendorUnitSerial = serial;
            c.VendorVoucherId = voucherId;
        }

        c.BackOn = on;
        // A claim still with the vendor is now back in the store; a settled claim keeps its status.
        if (c.Status == WarrantyClaimStatus.SentToVendor) c.Status = WarrantyClaimStatus.BackFromVendor;
        return await SavedAsync(c, ct);
    }

    public Task<Result<WarrantyClaimDto>> VendorRejectedAsync(Guid id, ClaimVendorRejected input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
            await Idempotency.IdempotentAsync(_db, input.ClientRef, "warranty.vendor-reject",
                async t => await VendorRejectCoreAsync(id, input, t), token), ct);
}
