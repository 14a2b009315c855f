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
internal sealed partial class WarrantyClaimService(AppDbContext db, INumberingService numbering, IInventoryService inventory, IJournalService journal, IBranchAccess branch) : IWarrantyClaimService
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

        // The term is matched anywhere inside the invoice number or the customer's mobile, and
        // results are capped at 40.
        var q = db.Sales.AsNoTracking()
            .Where(s => s.InvoiceNumber.Contains(term) || (s.Customer != null && s.Customer.Mobile != null && s.Customer.Mobile.Contains(term)))
            .OrderByDescending(s => s.Date).ThenByDescending(s => s.InvoiceNumber)
            .Take(40);

        return await q.Select(s => new WarrantyLookupItem(
            s.Id, s.InvoiceNumber, s.Date,
            s.AllowReturn,
            s.BranchId, s.WarehouseId,
            s.CustomerName, s.Customer != null ? s.Customer.Mobile : null,
            s.WarrantyPeriod ?? "", s.WarrantyExpiry,
            s.Lines.OrderBy(l => l.Position).Select(l => new WarrantyLookupLine(
                    l.Id,
                    l.ProductId,
                    l.Product.Name,
                    // A serial-less accessory keeps its identity on the variant, not on
                    // the line.
                    l.VariantId != null ? l.Variant!.Code : l.ItemCode,
                    l.VariantId,
                    l.Quantity))
                .ToList()))
            .ToListAsync(ct);
    }

    public async Task<PagedResult<WarrantyClaimListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var q = db.WarrantyClaims.AsNoTracking();
        // The total is counted over all claims before paging, so the pager sees the full register
        // size.
        var total = await q.CountAsync(ct);

        var items = await q
            .OrderByDescending(c => c.Date).ThenByDescending(c => c.Number)
            .Skip(page.Skip).Take(page.PageSize)
            .Select(c => new WarrantyClaimListItem(
                c.Id, c.Number, c.Date, c.Status, c.Resolution,
                c.ProductName, c.VariantCode, c.Quantity,
                c.SourceInvoiceNumber, c.OriginalSaleId ?? c.ReplacementSaleId,
                c.CustomerId, c.CustomerName, c.CustomerMobile,
                c.ClaimedAmount, c.ClaimCost, c.BackOn))
            .ToListAsync(ct);

        return new PagedResult<WarrantyClaimListItem>(items, page.Page, page.PageSize, total);
    }

    public async Task<Result<WarrantyClaimDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var c = await db.WarrantyClaims.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return c is null ? Error.NotFound("Claim not found.") : Result.Success(await ToDtoAsync(c, ct));
    }

    /// <summary>Whether the vendor still owes the store a unit -- a replacement went out and nothing has answered yet.</summary>
    private static bool VendorOpen(WarrantyClaim c) =>
        c.ReplacedFromStock && c.ReceivableAmount > 0 && !c.VendorUnitReceived && !c.VendorRejected;

    private async Task<WarrantyClaimDto> ToDtoAsync(WarrantyClaim c, CancellationToken ct)
    {
        // The vendor name is looked up on every conversion to the DTO. It is null when no vendor
        // is set or the party row is gone.
        var vendor = c.VendorPartyId is null ? null : await db.Parties.AsNoTracking()
            .Where(p => p.Id == c.VendorPartyId).Select(p => p.Name).FirstOrDefaultAsync(ct);
        // The label reads "Name: CODE" when a variant code exists, and just the name otherwise.
        var replacement = c.ReplacementProductName is null ? null
            : string.IsNullOrEmpty(c.ReplacementVariantCode) ? c.ReplacementProductName
            : $"{c.ReplacementProductName}: {c.ReplacementVariantCode}";

        return new WarrantyClaimDto(
            c.Id, c.Number, c.Date, c.Status, c.Resolution,
            c.SourceSaleId, c.SourceInvoiceNumber, c.SourceInvoiceDate,
            c.CustomerId, c.CustomerName, c.CustomerMobile, c.CustomerAddress,
            c.ProductId, c.ProductName, c.VariantId, c.VariantCode, c.ItemCode, c.SalePrice, c.Quantity,
            c.WarrantyPeriodText, c.WarrantyExpiryOn, c.DaysIntoWarranty, c.WarrantyNote,
            c.Defect, c.Notes,
            c.WarehouseId, c.EstimatedCost, c.ClaimedAmount, c.ClaimedByName,
            c.ApprovedByName, c.ApprovedAt,
            c.ReplacedFromStock, c.ReplacementProductId, replacement, c.ReplacementUnitCost,
            c.ReplacementSaleId, c.ReplacementSaleNumber,
            vendor, c.SentOn,
            c.ReceivableAmount, c.VendorUnitReceived, c.VendorUnitValue, c.VendorUnitSerial,
            c.VendorRejected, c.VendorAllowance,
            c.PostSaleSaleId, c.PostSaleSaleNumber,
            c.ClaimCost, c.BackOn,
            NextSteps(c));
    }

    /// <summary>
    /// The buttons the screen should offer for the claim in its current state.
    /// </summary>
    private static List<string> NextSteps(WarrantyClaim c)
    {
        var steps = new List<string>();
        // "Open" means still in the store's hands. Resolved, Rejected and Undone claims offer only
        // the vendor follow-ups and the undo actions below.
        var open = c.Status is WarrantyClaimStatus.Received or WarrantyClaimStatus.WithVendor or WarrantyClaimStatus.BackInStock;

        if (c.Status == WarrantyClaimStatus.Received) steps.Add("send");
        if (c.Status is WarrantyClaimStatus.Received or WarrantyClaimStatus.WithVendor
            && !c.ReplacedFromStock) steps.Add("replace");
        if (c.Status == WarrantyClaimStatus.WithVendor
            || (c.Status == WarrantyClaimStatus.Resolved && VendorOpen(c))) steps.Add("back");
        // Vendor rejection is offered only while a receivable is outstanding, which requires a
        // replacement to have been handed over.
        if (VendorOpen(c) && c.Status is WarrantyClaimStatus.WithVendor or WarrantyClaimStatus.BackInStock or WarrantyClaimStatus.Resolved)
            steps.Add("vendor-reject");
        // A claim with the vendor can be delivered only after a replacement went out. Otherwise
        // the unit is still away.
        if (open && (c.Status != WarrantyClaimStatus.WithVendor || c.ReplacedFromStock)) steps.Add("deliver");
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
        UnitOfWork.InTransactionAsync(db, async token => await Idempotency.IdempotentAsync(db, input.ClientRef, "warranty.claim.create",
            async t => await CreateCoreAsync(input, t), token), ct);

    private async Task<Result<WarrantyClaimDto>> CreateCoreAsync(CreateWarrantyClaim input, CancellationToken ct)
    {
        // Only one claim per source sale may exist unless the earlier one was undone. Claims
        // raised without a sale skip this check.
        if (input.SourceSaleId != null && await db.WarrantyClaims.AnyAsync(
                c => c.SourceSaleId == input.SourceSaleId && c.Status != WarrantyClaimStatus.Undone, ct))
        {
            return Error.Conflict("A claim for this line is already open. Open it from the claims register instead.");
        }

        // Dates default to the business clock's today, not the machine date.
        var clock = await BusinessClock.TodayAsync(db, ct);
        var date = input.Date ?? clock.Today;

        var warehouseId = await branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (warehouseId.IsFailure) return Error.Validation("The store the claim is raised for could not be resolved.");

        var number = await numbering.NextAsync(NumberingDocumentTypes.WarrantyClaim, ct);

        var c = new WarrantyClaim
        {
            Id = Guid.CreateVersion7(),
            Number = number,
            Date = date,
            Status = WarrantyClaimStatus.Received,
            SourceSaleId = input.SourceSaleId,
            SourceInvoiceNumber = input.SourceInvoiceNumber,
            SourceInvoiceDate = input.SourceInvoiceDate,
            CustomerId = input.CustomerId,
            CustomerName = (input.CustomerName ?? "").Trim(),
            CustomerMobile = NormalizeMobile(input.CustomerMobile),
            CustomerAddress = string.IsNullOrWhiteSpace(input.CustomerAddress) ? null : input.CustomerAddress.Trim(),
            ProductId = input.ProductId,
            ProductName = (input.ProductName ?? "").Trim(),
            VariantId = input.VariantId,
            VariantCode = string.IsNullOrWhiteSpace(input.VariantCode) ? null : input.VariantCode.Trim(),
            ItemCode = string.IsNullOrWhiteSpace(input.ItemCode) ? null : input.ItemCode.Trim(),
            SalePrice = input.SalePrice,
            Quantity = input.Quantity,
            WarrantyPeriodText = string.IsNullOrWhiteSpace(input.WarrantyPeriodText) ? null : input.WarrantyPeriodText.Trim(),
            WarrantyExpiryOn = input.WarrantyExpiryOn,
            DaysIntoWarranty = input.WarrantyExpiryOn is { } expiry ? date.DayNumber - expiry.DayNumber : null,
            WarrantyNote = string.IsNullOrWhiteSpace(input.WarrantyNote) ? null : input.WarrantyNote.Trim(),
            Defect = string.IsNullOrWhiteSpace(input.Defect) ? null : input.Defect.Trim(),
            Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
            WarehouseId = warehouseId.Value,
            EstimatedCost = input.EstimatedCost,
            ClaimedAmount = input.ClaimedAmount,
            ClaimedByName = (input.ClaimedByName ?? "").Trim(),
        };
        db.WarrantyClaims.Add(c);

        // The save can fail on a concurrent write. In that case nothing else from this call is
        // kept, because it runs inside the caller's transaction.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(db,
            "The store counter was being used at the same moment. Please save the claim again.", ct);
        if (saved.IsFailure) return saved.Error!;

        return Result.Success(await ToDtoAsync(c, ct), saved.Message);
    }

    /// <summary>
    /// Checks the offered supplier is really one the store buys from -- a customer or a
    /// blank party slipping in here would make the receivable and the remit land on the
    /// wrong ledger.
    /// </summary>
    private Task<bool> IsVendorAsync(Guid id, CancellationToken ct) =>
        db.Parties.AnyAsync(p => p.Id == id && (p.Kind == PartyKind.Vendor || p.Kind == PartyKind.Both), ct);

    // -----------------------------------------------------------------
    // Lifecycle actions
    // -----------------------------------------------------------------

    private async Task<WarrantyClaim?> LockAsync(Guid id, CancellationToken ct)
    {
        // The document lock is taken before the row is read, so two actions on the same claim see
        // each other's committed state rather than a stale copy.
        await UnitOfWork.LockDocumentAsync(db, LockKind, id, ct);
        return await db.WarrantyClaims.FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    private async Task<Result<WarrantyClaimDto>> SavedAsync(WarrantyClaim c, CancellationToken ct)
    {
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(db,
            "This claim was changed by someone else at the same moment. Reload it and try again.", ct);
        return saved.IsFailure ? saved.Error! : Result.Success(await ToDtoAsync(c, ct));
    }

    public Task<Result<WarrantyClaimDto>> SendToVendorAsync(Guid id, SendClaimToVendor input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, async token =>
        {
            var c = await LockAsync(id, token);
            if (c is null) return Error.NotFound("Claim not found.");

            // Sending again to the same vendor is answered with the claim as it stands.
            if (c.Status == WarrantyClaimStatus.WithVendor && c.VendorPartyId == input.VendorPartyId)
                return Result.Success(await ToDtoAsync(c, token));

            if (c.Status != WarrantyClaimStatus.Received) return Error.Conflict("Only a claim just received can be sent to the vendor.");
            // The party must be a supplier or a Both party. Otherwise the receivable and remit
            // would post to a customer's ledger.
            if (!await IsVendorAsync(input.VendorPartyId, token)) return Error.Validation("Pick a supplier as the vendor.");

            var today = (await BusinessClock.TodayAsync(db, token)).Today;
            c.VendorPartyId = input.VendorPartyId;
            c.SentOn = input.On ?? today;
            c.Status = WarrantyClaimStatus.WithVendor;
            // Notes are appended to the existing notes, never replaced, and blank notes are
            // ignored.
            if (!string.IsNullOrWhiteSpace(input.Notes)) c.Notes = Append(c.Notes, input.Notes);
            return await SavedAsync(c, token);
        }, ct);

    public Task<Result<WarrantyClaimDto>> ReplaceFromStockAsync(Guid id, ReplaceClaimFromStock input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, async token =>
            await Idempotency.IdempotentAsync(db, input.ClientRef, "warranty.replace",
                async t => await ReplaceCoreAsync(id, input, t), token), ct);

    private async Task<Result<WarrantyClaimDto>> ReplaceCoreAsync(Guid id, ReplaceClaimFromStock input, CancellationToken ct)
    {
        var c = await LockAsync(id, ct);
        if (c is null) return Error.NotFound("Claim not found.");
        // A claim that already has a replacement is answered as it stands, so a repeated request
        // never posts a second sale or second entries.
        if (c.ReplacedFromStock) return Result.Success(await ToDtoAsync(c, ct));
        if (c.Status is WarrantyClaimStatus.Resolved or WarrantyClaimStatus.Rejected or WarrantyClaimStatus.Undone)
            return Error.Conflict("A claim that has been settled cannot take a replacement.");

        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == input.ProductId, ct);
        if (product is null) return Error.NotFound("Replacement product not found.");
        if (product.IsService) return Error.Validation("A service cannot be handed over as a replacement.");

        if (await VariantAllocation.MissingAsync(db, input.ProductId, input.VariantId, ct) is { } missing) return missing;

        var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId ?? c.WarehouseId, ct);
        if (warehouse.IsFailure) return Error.Validation("Pick the store the replacement leaves from.");
        // A replacement must leave from the claim's own store. A different store is refused even
        // when it resolves.
        if (warehouse.Value != c.WarehouseId) return Error.Conflict("A replacement leaves from the store the claim was raised in.");

        var today = (await BusinessClock.TodayAsync(db, ct)).Today;
        var date = input.On ?? today;
        var customer = input.Customer ?? new ReplacementCustomer(null, "", null, null);
        var customerName = (customer.Name ?? "").Trim();
        // The replacement invoice needs a customer name. A missing customer object becomes an
        // empty one, so this check catches that case too.
        if (customerName.Length == 0) return Error.Validation("The customer's name is needed on the replacement invoice.");

        // ---- The product side: the same normalisation a walk-in sale uses.
        var product_name = ProductLineIdentity.CleanDescription(product.Name);
        var hsn = ProductLineIdentity.NormalizeCode(input.HsnCode);
        // A SAC code is kept only when there is no HSN code, so the line never carries both.
        var sac = hsn is null ? ProductLineIdentity.NormalizeCode(input.SacCode) : null;
        var itemCode = ProductLineIdentity.NormalizeCode(input.ItemCode);
        // This key identifies the unit for a later stock return. It is stored on both the sale
        // line and the ledger entry, so the two must be built from the same values.
        var productKey = ProductLineIdentity.Key(product.Id, input.VariantId, product_name, hsn, sac, product.UnitOfMeasurementId, itemCode);

        // What leaves the shelf: its replacement cost if it has been priced, else what it
        // sells for now.
        var transfer = 0m;
        // The stock value of the unit leaving the shelf is quantity × purchase price, rounded to 2
        // places. If the multiply fails or gives zero or less, the sale price is tried next.
        if (StockLedger.Multiply(input.Quantity, product.PurchasePrice, out var atReplacementCost))
        {
            transfer = DecimalRounding.Round(atReplacementCost, 2);
        }
        // The fallback uses the variant's own sale price when a variant is given and has one, and
        // the product's sale price otherwise.
        if (transfer <= 0)
        {
            var variantSale = input.VariantId is null
                ? null
                : await db.ProductVariants.AsNoTracking().Where(v => v.Id == input.VariantId).Select(v => v.SalePrice).FirstOrDefaultAsync(ct);
            var unitSale = variantSale ?? product.SalePrice;
            if (StockLedger.Multiply(input.Quantity, unitSale, out var atSale))
            {
                transfer = DecimalRounding.Round(atSale, 2);
            }
        }
        // Both prices gave zero or failed. Nothing has been posted at this point, so returning the
        // error leaves no stock or journal trace.
        if (transfer <= 0) return Error.Validation("Give the replacement a price above zero before handing it over.");

        // ---- What the customer owes for it: the printed price of the unit, or what the
        // store charges if nothing was typed.
        var unitPrice = input.UnitPrice ?? product.SalePrice;
        // Quantity times the price the customer pays, before VAT. For example, 2 × 450.00 gives
        // 900.00. This is separate from `transfer`, which is what the unit costs the store.
        var lineExVat = DecimalRounding.Round(input.Quantity * unitPrice, 2);
        var vat = product.Vat;
        // A missing, zero-rate or inactive VAT means the line carries no VAT: `VatId` is null, the
        // rate is 0 and the amount is 0.
        decimal? lineVatRate = (vat is null or { Percentage: 0 } || !vat.IsActive) ? null : vat.Percentage;
        // For example, 900.00 at 18% gives 162.00 VAT, so the line total is 1062.00.
        var lineVat = lineVatRate is { } rate ? DecimalRounding.Round(lineExVat * rate / 100, 2) : 0m;
        var lineTotal = DecimalRounding.Round(lineExVat + lineVat, 2);

        // The replacement invoice takes the numbering preview for a sale as its invoice number.
        var saleNumber = numbering.Preview(NumberingDocumentTypes.Sale);

        var sale = new Sale
        {
            Id = Guid.CreateVersion7(),
            InvoiceNumber = saleNumber,
            Date = date,
            WarehouseId = warehouse.Value,
            CustomerId = input.Customer?.Id,
            CustomerName = customerName,
            CustomerPhone = NormalizeMobile(customer.Mobile),
            CustomerNotes = string.IsNullOrWhiteSpace(customer.Address) ? null : Truncate(customer.Address.Trim(), 300),
            Type = SaleType.CashMemo,
            Status = SaleStatus.Billed,
            OriginalSaleId = input.OriginalSaleId ?? c.SourceSaleId,
        };
        sale.Lines.Add(new SaleLine
        {
            Id = Guid.NewGuid(),
            Position = 0,
            ProductId = input.ProductId,
            VariantId = input.VariantId,
            ItemCode = itemCode,
            Description = product_name,
            HsnCode = hsn,
            SacCode = sac,
            UomId = product.UnitOfMeasurementId,
            Quantity = input.Quantity,
            Rate = unitPrice,
            Total = lineTotal,
            VatId = lineVatRate is null ? null : vat!.Id,
            VatRate = lineVatRate ?? 0m,
            VatAmount = lineVat,
            StockReturnProductKey = productKey,
            // A claim replacement that comes back is not returned to sellable stock.
            StockReturnDestination = StockReturnDestination.Damaged,
        });
        db.Sales.Add(sale);

        var ledger = new CustomerLedgerEntry
        {
            Id = Guid.CreateVersion7(),
            EntryDate = date,
            CustomerId = sale.CustomerId,
            CustomerName = sale.CustomerName,
            CustomerPhone = sale.CustomerPhone,
            CustomerNotes = sale.CustomerNotes,
            Type = sale.Type,
            Status = sale.Status,
            InvoiceNumber = sale.InvoiceNumber,
            ProductDescription = product.Name,
            ItemCode = itemCode,
            ModelNo = string.IsNullOrWhiteSpace(input.ModelNo) ? null : input.ModelNo.Trim(),
            ImeiNo = product.IsSerialTracked ? string.Join(", ", input.SerialNumbers.Where(s => !string.IsNullOrWhiteSpace(s))) : null,
            Quantity = input.Quantity,
            Rate = unitPrice,
            Total = lineTotal,
            SourceModule = "Warranty Claim",
            PaymentNotes = "Warranty service replacement",
            InvoiceFolderDate = date,
            Year = sale.Date.Year,
            Month = sale.Date.Month,
            BranchId = sale.BranchId,
            SourceDocumentType = sale.GetType().Name,
            SourceDocumentId = sale.Id,
            VariantId = input.VariantId,
            StockReturnProductKey = productKey,
        };
        db.CustomerLedgerEntries.Add(ledger);
        sale.LedgerEntries.Add(ledger);
        // Serial numbers are taken from the input whether or not the product is serial-tracked.
        // The ledger's `ImeiNo` text, however, is filled only for tracked products.
        for (var i = 0; i < input.SerialNumbers.Count; i++)
        {
            var serial = (input.SerialNumbers[i] ?? "").Trim();
            // Serials are recorded only on cash memos, and blank entries are skipped. `Position`
            // keeps the original index, so gaps stay where blanks were.
            if (serial.Length == 0 || ledger.Type != SaleType.CashMemo) continue;
            db.CustomerLedgerUnits.Add(new CustomerLedgerUnit
            {
                Id = Guid.CreateVersion7(),
                LedgerEntryId = ledger.Id,
                VariantId = input.VariantId,
                Position = i,
                SerialNo = Truncate(serial, 100),
                UnitRate = unitPrice,
                ProductDescription = product.Name,
            });
        }

        var allocated = await inventory.ApplyAsync(product.Id, input.VariantId, warehouse.Value, customerName,
            StockMovementType.ReturnOut, input.Quantity, transfer, AllocationTargetType.SaleLine, sale.Lines[0].Id,
            null, date, ct);
        if (allocated.IsFailure) return allocated.Error!;

        // ---- The books: the replacement's cost against the sales-return allowance, and
        // the receivable the vendor owes.
        var account = await journal.ResolveControlAccountAsync(ControlAccountType.SalesReturnAllowance, ct);
        var memoLedger = await journal.ResolveAssetLedgerAsync(PaymentMode.Cash, warehouse.Value, ct);
        var cashTill = memoLedger.IsFailure ? (Guid?)null : memoLedger.Value;
        // Cash counts as settled only if the amount is positive and the store's cash ledger
        // resolved. Without a till, any typed cash is ignored and the whole claimed amount stays
        // with the vendor.
        var settled = input.CashSettlement is { } s && s > 0 && cashTill != null;

        // Debit the sales-return allowance with the replacement's stock value. The matching credit
        // goes to the cash till only when one resolved.
        var lines = new List<JournalLineInput> { new(account, transfer, 0m, null, $"Cost of warranty replacement {saleNumber}") };
        if (cashTill != null) lines.Add(new JournalLineInput(cashTill.Value, 0m, transfer, null));
        // The posting is tied to the run id that the inventory allocation returned. The allocation
        // must succeed first, or there is nothing to attach the entry to.
        var post = await journal.PostAsync(date, JournalSource.Sale, AllocationTargetType.SaleLine, allocated.Value.RunId!.Value,
            $"Warranty replacement {saleNumber} for claim {c.Number}", lines, ct);
        if (post.IsFailure) return post.Error!;

        if (c.ClaimedAmount > 0)
        {
            var owes = await ReceivableAsync(ct);
            // Money the counter took for the gap and handed back to the customer leaves
            // the claimed amount instead of becoming a second receivable on top of it.
            var cashBack = settled ? Math.Min(input.CashSettlement!.Value, c.ClaimedAmount) : 0m;
            var claim = DecimalRounding.Round(c.ClaimedAmount - cashBack, 2);
            var receipt = new List<JournalLineInput>();
            if (cashBack > 0) receipt.Add(new(cashTill!.Value, cashBack, 0m, null));
            // The receivable line is tagged with the vendor party. This is null if the claim was
            // never sent, as happens with a replacement made straight from Received.
            if (claim > 0) receipt.Add(new(owes, claim, 0m, c.VendorPartyId, $"Warranty claim {c.Number}"));
            // When the claimed amount is fully covered by cash, or both parts come to zero, no
            // recovery entry is posted.
            if (receipt.Count > 0)
            {
                var credit = await journal.PostAsync(date, JournalSource.Sale, AllocationTargetType.SaleLine, sale.Lines[0].Id,
                    $"Warranty claim {c.Number} recovery", receipt, ct);
                if (credit.IsFailure) return credit.Error!;
            }
        }

        // ---- The claim itself.
        c.Status = WarrantyClaimStatus.Resolved;
        c.Resolution = WarrantyClaimResolution.Replaced;
        c.ReplacedFromStock = true;
        c.ReplacementProductId = input.ProductId;
        c.ReplacementVariantId = input.VariantId;
        // The per-unit cost is rounded after dividing. For example, 1000.00 over 3 units is stored
        // as 333.33. Quantity must be non-zero here.
        c.ReplacementUnitCost = DecimalRounding.Round(transfer / input.Quantity, 2);
        c.ReplacementUnitPrice = unitPrice;
        c.ReplacementSaleId = sale.Id;
        // The same cap as `cashBack` above, stored so that the receivable below is claimed amount
        // minus cash and never negative.
        c.SettledCashAmount = settled ? DecimalRounding.Round(Math.Min(input.CashSettlement!.Value, c.ClaimedAmount), 2) : 0m;
        c.ReceivableAmount = DecimalRounding.Round(Math.Max(c.ClaimedAmount - c.SettledCashAmount, 0m), 2);
        c.ReplacementCustomerId = input.Customer?.Id;
        c.ReplacementCustomerName = customerName;
        c.ReplacementCustomerMobile = NormalizeMobile(customer.Mobile);
        // The allowance records the full claimed amount, including any part settled in cash.
        c.VendorAllowance = c.ClaimedAmount;

        return await SavedAsync(c, ct);
    }

    public Task<Result<WarrantyClaimDto>> BackFromVendorAsync(Guid id, ClaimBackFromVendor input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, async token =>
            await Idempotency.IdempotentAsync(db, input.ClientRef, "warranty.back",
                async t => await BackCoreAsync(id, input, t), token), ct);

    private async Task<Result<WarrantyClaimDto>> BackCoreAsync(Guid id, ClaimBackFromVendor input, CancellationToken ct)
    {
        var c = await LockAsync(id, ct);
        if (c is null) return Error.NotFound("Claim not found.");

        // A replay of the same answer is served as-is.
        if (c.VendorUnitReceived ||
            (c.Status == WarrantyClaimStatus.BackInStock && !input.ReceiveIntoStock))
        {
            return Result.Success(await ToDtoAsync(c, ct));
        }
        // A claim resolved by replacement can still record the vendor's answer while the vendor
        // owes a unit. That is the only route into this method besides WithVendor.
        var settlingReceipt = c.Status == WarrantyClaimStatus.Resolved && VendorOpen(c);
        if (c.Status != WarrantyClaimStatus.WithVendor && !settlingReceipt)
            return Error.Conflict("The claim has not been sent to the vendor, or the vendor already answered.");
        if (c.VendorRejected) return Error.Conflict("The vendor already refused this claim.");

        var receive = input.ReceiveIntoStock;
        // Receiving into stock is allowed only while the vendor owes a unit. Otherwise there is no
        // receivable to clear against the incoming unit.
        if (receive && !VendorOpen(c))
        {
            return Error.Validation("No replacement was given from stock, so there is nothing to bring back into stock: the vendor's unit goes straight to the customer.");
        }

        var today = (await BusinessClock.TodayAsync(db, ct)).Today;
        var on = input.On ?? today;

        if (receive)
        {
            // The unit taken in is the replacement product and variant when a replacement was
            // given. Otherwise it is the claimed product and variant.
            var productId = c.ReplacementProductId ?? c.ProductId;
            var variantId = c.ReplacementProductId is null ? c.VariantId : c.ReplacementVariantId;
            var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId ?? c.WarehouseId, ct);
            if (warehouse.IsFailure) return Error.Validation("Pick the store the unit goes into.");

            var product = await db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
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
                var returned = await SerialLedger.ReceiveAsync(db, productId, variantId, warehouse.Value, cleaned.Value,
                    on, null, null, ct, value);
                if (returned.IsFailure) return returned.Error!;
                serial = SerialLedger.Primary(cleaned.Value[0]);
            }

            var voucherId = Guid.CreateVersion7();
            // Exactly one unit is taken in, whatever the claim's quantity. The movement is tied to
            // a fresh voucher id that the journal entry below shares.
            var applied = await inventory.ApplyAsync(productId, variantId, warehouse.Value, null, StockMovementType.OpeningIn,
                1m, value, AllocationTargetType.WarrantyClaim, voucherId, null, on, ct, null, null, null, null, true);
            if (applied.IsFailure) return applied.Error!;

            // Debit the allowance and credit the vendor's receivable by the same value. Together
            // these close the receivable opened when the replacement was handed over.
            if (value > 0)
            {
                var account = await journal.ResolveControlAccountAsync(ControlAccountType.SalesReturnAllowance, ct);
                var receivable = await ReceivableAsync(ct);
                var post = await journal.PostAsync(on, JournalSource.Sale, AllocationTargetType.WarrantyClaim, voucherId,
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
        if (c.Status == WarrantyClaimStatus.WithVendor) c.Status = WarrantyClaimStatus.BackInStock;
        return await SavedAsync(c, ct);
    }

    public Task<Result<WarrantyClaimDto>> VendorRejectedAsync(Guid id, ClaimVendorRejected input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, async token =>
            await Idempotency.IdempotentAsync(db, input.ClientRef, "warranty.vendor-reject",
                async t => await VendorRejectCoreAsync(id, input, t), token), ct);
}
