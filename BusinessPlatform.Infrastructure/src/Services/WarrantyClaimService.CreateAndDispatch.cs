/*
 * Records warranty claims, checks them against stock sales-return evidence, dispatches them to
 * suppliers and lists claims and warranty records for the screens. CreateAsync takes one of two
 * paths. With a warranty record id it builds, numbers and saves a new claim from that record.
 * Without one it validates a sales-return stock line against the earliest Received claim allocated
 * to it, its warranty record and its receipt allocations, then refreshes the claim stock counters.
 * DispatchAsync turns a Received claim into purchase documents and marks it Dispatched. The write
 * paths pair _ledger.Begin and _money.SuspendValidation with ResumeValidation in a finally, and
 * re-read the claim's row_version after saving.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;
internal sealed partial class WarrantyClaimService : IWarrantyClaimService
{
    /// <summary>
    /// The branch depends only on whether input.RecordId has a value. Both branches return a DTO
    /// built from saved state. The record path returns the newly created claim. The movement path
    /// returns the existing claim chosen through the allocation ledger.
    /// </summary>
    public async Task<Result<WarrantyClaimDto>> CreateAsync(CreateWarrantyClaim input, CancellationToken ct)
    {
        if (input.RecordId.HasValue)
        {
            // The numbering window spans 18 months either side of ReceivedOn. A claim received in
            // month M searches from M-18 to M+18, which is 36 months in all.
            var from = input.ReceivedOn.AddMonths(-18);
            var to = input.ReceivedOn.AddMonths(18);
            // The lookup is scoped to the current company and branch and skips soft-deleted
            // records. A miss returns NotFound before anything is built or written.
            var wm = await _ctx.WarrantyRecords.FirstOrDefaultAsync(w => w.CompanyId == _tenant.CompanyId && w.BranchId == _tenant.BranchId && !w.IsDeleted && w.Id == input.RecordId.Value, ct);
            if (wm is null) return Result<WarrantyClaimDto>.NotFound("Warranty record not found.");
            // A null serial becomes an empty string, and this trimmed value is the one stored on
            // the claim.
            var serial = input.Serial?.Trim() ?? "";
            // The customer number comes from checking the record's sales invoice line inside the
            // window at the current tenant time. It is carried into the numbering request as
            // CustomerNumber.
            var customerNumber = (await _timeBackfill.CheckLineAsync(wm.SalesInvoiceId, wm.LineId, from, to, NumberingService.TenantNow(), ct)).Number;
            var nq = new NumberingRequest("WCL", "WarrantyClaim", from, to, "Code", customerNumber, [new NumberingSerial(serial)]);
            // A null or whitespace serial sends an empty serial list, so numbering sees no serial
            // rather than an empty one.
            if (string.IsNullOrWhiteSpace(input.Serial)) nq = nq with { Serial = [] };
            var customerTime = await _numbering.GetNumberingInstantAsync(nq, ct);
            // Customer, product, variant and OutOfWarranty come from the record, not the input.
            // The record's CustomerId is dereferenced with `!`, so the record must carry a
            // customer.
            var wc = new WarrantyClaim(_tenant.CompanyId, _tenant.BranchId, input.RecordId, wm.CustomerId!.Value, input.ReceivedOn, input.ExpectedOn, wm.ProductId, wm.VariantId, serial, input.Fault.Trim(), wm.OutOfWarranty, input.ReplacedFromStock);
            // The claim exists only in memory here, so the vendor rejection below writes nothing.
            // Both a null vendor id and Guid.Empty are rejected.
            if (wm.OutOfWarranty)
            {
                if (input.VendorPartyId is null || input.VendorPartyId == Guid.Empty)
                    return Result<WarrantyClaimDto>.Invalid("Vendor Party is required for out-of-warranty repairs.");
                wc.VendorPartyId = input.VendorPartyId;
            }
            // When the assigned number is null, the returned DTO falls back to the claim id as
            // text.
            var number = (await _numbering.AssignAsync(wc, wc.ReceivedOn, customerTime, nq.CustomerNumber, ct)).Number;
            await _ctx.Claims.AddAsync(wc, ct);
            // Saving happens before the try so that the row_version query in the finally can find
            // the row.
            await _ctx.SaveChangesAsync(ct);
            try
            {
                // Stays null when the claim has no variant, so the returned allocated quantity
                // is zero.
                ClaimStock s = default;
                string variant = "";
                if (wc.VariantId.HasValue)
                {
                    // FirstAsync throws when no ClaimStock row exists for the variant in this
                    // company and branch. The finally still runs in that case.
                    s = await _ctx.ClaimStocks.FirstAsync(x => x.CompanyId == wc.CompanyId && x.BranchId == wc.BranchId && x.VariantId == wc.VariantId, ct);
                    variant = await _ctx.ProductVariants.Where(x => x.Id == s.VariantId).Select(x => x.Name).FirstOrDefaultAsync(ct) ?? "";
                }
                var partyName = await _ctx.Parties.Where(x => x.Id == wc.PartyId).Select(x => x.Name).FirstOrDefaultAsync(ct) ?? "";
                var product = await _ctx.Products.Where(x => x.Id == wc.ProductId).Select(x => x.Name).FirstOrDefaultAsync(ct) ?? "";
                return Result<WarrantyClaimDto>.Ok(new WarrantyClaimDto(wc.Id, number ?? wc.Id.ToString(), wc.Status, wc.ReceivedOn, wc.ExpectedOn, partyName, product, variant, wc.Serial, wc.Fault, "", wc.DispatchInvoiceId, "", s?.AllocatedQty ?? 0, wc.RowVersion));
            }
            finally
            {
                // The interpolated id is sent as a SQL parameter by EF Core. Marking the claim
                // unchanged keeps the ledger from treating the refreshed RowVersion as a pending
                // edit.
                wc.RowVersion = await _ctx.Database.SqlQuery<byte[]>($"SELECT row_version AS \"Value\" FROM tenancy.\"WarrantyClaims\" WHERE id = {wc.Id}").SingleAsync(ct);
                _ledger.MarkUnchanged(wc);
            }
        }
        // This is the path with no record id. The business date and time of day of the movement
        // line drive the five-day load window here and the numbering request after validation.
        var (busDate, busTod) = await _timeBackfill.AssertOccurredAtAsync(input.StockMovementId, input.MovementLineNumber, input.OccurredAt, ct);
        // The cheap existence check runs before the ledger is opened and money validation is
        // suspended.
        if (!await _ctx.Movements.AnyAsync(m => m.CompanyId == _tenant.CompanyId && m.BranchId == _tenant.BranchId && m.Id == input.StockMovementId, ct)) return Result<WarrantyClaimDto>.NotFound("Stock outward not found.");
        // Validation stays suspended until the finally that closes the following try, on every
        // exit including early returns.
        _ledger.Begin();
        _money.SuspendValidation();
        // These are declared outside the try because the second try block reads them after
        // validation finishes.
        ClaimStock scopedStock;
        WarrantyClaim claim;
        WarrantyRecord? wm;
        ClaimStockAllocation row;
        try
        {
            // The window runs from five days before the business date to five days after it.
            var recordWindow = new AuditLedger.DateWindow(busDate.AddDays(-5), busDate.AddDays(5));
            var sourceMovements = await _money.LoadScopedAsync(
                _ctx.Movements
                    .Where(m => m.CompanyId == _tenant.CompanyId && m.BranchId == _tenant.BranchId && m.Id == input.StockMovementId)
                    .Select(m => new AuditLedger.ChangingEntity<BusinessPlatform.Domain.Stock.StockMovement>(m)),
                [recordWindow],
                ct);
            // The line is loaded without tracking and matched by both movement id and line number.
            var sourceLines = await _money.LoadScopedAsync(
                _ctx.Set<BusinessPlatform.Domain.Stock.StockMovementLine>().AsNoTracking()
                    .Where(l => l.CompanyId == _tenant.CompanyId && l.BranchId == _tenant.BranchId && l.MovementId == input.StockMovementId && l.Number == input.MovementLineNumber)
                    .Select(l => new AuditLedger.ChangingEntity<BusinessPlatform.Domain.Stock.StockMovementLine>(l)),
                [recordWindow],
                ct);
            // Either an empty movement load or an empty line load returns NotFound.
            if (sourceMovements.Count == 0 || sourceLines.Count == 0) return Result<WarrantyClaimDto>.NotFound("Stock outward return line not found.");
            var recordingSource = sourceLines[0].Entity;
            // A missing Movement also fails this check, because a null Kind is not equal to Sales.
            // That makes the later `Movement!` dereferences hold.
            if (recordingSource.Quantity <= 0 || recordingSource.Movement?.Kind != BusinessPlatform.Domain.Enums.StockMovementKind.Sales || !(recordingSource.Movement?.SalesReturn ?? false) || recordingSource.Movement?.Status == BusinessPlatform.Domain.Enums.DocumentStatus.Draft) return Result<WarrantyClaimDto>.Invalid("Select a positive confirmed outward sales-return stock line.");
            // Only allocations whose claim is in Received status are candidates. The earliest
            // of them by AllocatedAt is taken below.
            var alloc = await _ctx.ClaimStockAllocations.Where(a => a.CompanyId == _tenant.CompanyId && a.BranchId == _tenant.BranchId && a.StockMovementId == input.StockMovementId && a.StockMovementLineNumber == input.MovementLineNumber && _ctx.Claims.Any(w => w.Id == a.ClaimId && w.Status == WarrantyClaimStatus.Received)).ToListAsync(ct);
            if (alloc.Count == 0) return Result<WarrantyClaimDto>.NotFound("Claim not found.");
            // With the Received-only filter applied, the earliest allocation by AllocatedAt
            // decides which claim is validated.
            row = alloc.MinBy(a => a.AllocatedAt)!;
            claim = await _ctx.Claims.FirstAsync(w => w.Id == row.ClaimId, ct);
            var wmId = claim.RecordId.GetValueOrDefault();
            // A claim without a record id gives Guid.Empty and skips the query. A record whose
            // product differs from the stock line's product also leaves wm null.
            wm = wmId == Guid.Empty ? null : await _ctx.WarrantyRecords.AsNoTracking().FirstOrDefaultAsync(w => w.Id == wmId && w.ProductId == recordingSource.ProductId, ct);
            var product = await _ctx.Products.AsNoTracking().FirstAsync(p => p.Id == recordingSource.ProductId, ct);
            Guid? serializedMatch = null;
            // When a serial is given, exactly one resolved serial must match it. The rejection
            // message becomes the Invalid result. Without a serial, a single-quantity record that
            // has no resolved results but expects serials is rejected.
            if (!string.IsNullOrWhiteSpace(input.Serial))
                try { serializedMatch = ExactSerialMatches.One(wm!.ResolvedSerialResults, input.Serial.Trim()).SalesInvoiceLineId; }
                catch (BusinessPlatform.Application.CommandRejectedException ex) { return Result<WarrantyClaimDto>.Invalid(ex.Message); }
            else if (wm is not null && wm.ResolvedSerialResults.Count == 0 && wm.Quantity == 1 && (wm.HasConfirmedSerials || product.TrackSerial))
                return Result<WarrantyClaimDto>.Invalid("Serial not found in the recorded warranty evidence.");
            // This repeats the sales-return check using the already non-null Movement, so the
            // later property reads need no null handling.
            if (recordingSource.Movement!.Kind != StockMovementKind.Sales || !recordingSource.Movement!.SalesReturn || recordingSource.Movement.Status == DocumentStatus.Draft)
                return Result<WarrantyClaimDto>.Invalid("The linked allocation is not a sales return.");
            var verifiedPartyId = recordingSource.Movement.PartyId;
            // A stock line without a variant compares as Guid.Empty against the record's variant.
            var verifiedVariantId = recordingSource.VariantId ?? Guid.Empty;
            var verifiedQuantity = recordingSource.Quantity;
            // Without a serial match, a record still counts as matched only when no serial was
            // supplied and the record is serial-bearing or has no matched serial results.
            var matched = serializedMatch is not null
                || wm is not null && (
                    ExactSerialMatches.OptionalCanonical(input.Serial) == string.Empty && (wm.HasConfirmedSerials || product.TrackSerial || !wm.ResolvedSerialResults.Any(r => r.Matched))
                );
            if (wm is not null && !matched)
                return Result<WarrantyClaimDto>.Invalid("Serial not found in the recorded warranty evidence.");
            if (wm is not null && verifiedPartyId != wm.PartyId)
                return Result<WarrantyClaimDto>.Invalid("Outward party does not match the warranty record.");
            if (wm is not null && verifiedVariantId != wm.VariantId)
                return Result<WarrantyClaimDto>.Invalid("Value returned does not match the recorded warranty product variant.");
            if (serializedMatch is not null && recordingSource.SalesInvoiceLineId != serializedMatch)
                return Result<WarrantyClaimDto>.Invalid("Exact serial recording evidence does not match the stock return line.");
            // An unserialised record must cover exactly the returned quantity, in the Quantity
            // measure, with no serial evidence. For example, a record of 3 against a return of 2
            // is rejected.
            if (wm is not null && serializedMatch is null && (wm.Quantity != verifiedQuantity || wm.Measure != WarrantyMeasure.Quantity || wm.HasConfirmedSerials || wm.ResolvedSerialResults.Count > 0))
                return Result<WarrantyClaimDto>.Invalid("Quantity evidence is not an unserialised full-quantity recording.");
            if (claim.Status != WarrantyClaimStatus.Received) return Result<WarrantyClaimDto>.Conflict("Claim has already been dispatched.");
            // For example, a return line holding 2 against a claim allocation total of 3 is
            // rejected by the check below.
            var totalAllocated = await _ctx.ClaimStockAllocations.Where(a => a.ClaimId == row.ClaimId).SumAsync(a => a.AllocatedQty, ct);
            // A return quantity below the claim's total allocation means the allocation was made
            // against a larger quantity than the line now holds.
            if (verifiedQuantity < totalAllocated) return Result<WarrantyClaimDto>.Invalid("Stock return quantity was reduced after allocation; void and link again to rebase the ledger.");
            // This gross total over the receipt line only decides whether the receipt scope is
            // opened.
            var gross = await _ctx.ClaimStockAllocations.Where(a => a.CompanyId == _tenant.CompanyId && a.BranchId == _tenant.BranchId && a.ReceiptMovementId == row.ReceiptMovementId && a.ReceiptMovementLineNumber == row.ReceiptMovementLineNumber).SumAsync(a => a.AllocatedQty, ct);
            var receipt = await _ctx.Movements.AsNoTracking().FirstAsync(m => m.Id == row.ReceiptMovementId, ct);
            // The location falls back from the receipt's location to the tenant default, then to
            // Guid.Empty.
            var locationId = receipt.LocationId ?? _tenant.DefaultLocationId ?? Guid.Empty;
            // Single throws when the variant has zero ClaimStock rows, or more than one, at that
            // location.
            scopedStock = (await _money.LoadScopedAsync(
                _ctx.Set<ClaimStock>().Where(x => x.CompanyId == _tenant.CompanyId && x.BranchId == _tenant.BranchId && x.VariantId == recordingSource.VariantId && x.LocationId == locationId),
                [], ct)).Single().Entity;
            // The receipt scope only applies on Npgsql and when the receipt line already has
            // allocations. Its key is built from a fixed prefix followed by the last 12 hex digits
            // of the company id.
            AuditLedger.Affects? quantityScope = null; if (_ctx.Database.IsNpgsql() && gross > 0) quantityScope = _ledger.LiveExact(Guid.Parse($"00000000-0000-0000-0003-{_tenant.CompanyId.ToString("N")[^12..]}"), receipt.Kind.ToString(), row.ReceiptMovementId, range: new AuditLedger.InstantRange(receipt.Number, receipt.Number));
            // A null scope is allowed in a using statement and simply disposes nothing.
            using (quantityScope)
            {
                // Only non-voided allocations on the same receipt line made at or before this row
                // count. For example, earlier allocations of 1 and 2 give a consumed total of 3,
                // so a return of 4 is rejected.
                var consumed = await _ctx.ClaimStockAllocations.Where(a => a.CompanyId == _tenant.CompanyId && a.BranchId == _tenant.BranchId && a.ReceiptMovementId == row.ReceiptMovementId && a.ReceiptMovementLineNumber == row.ReceiptMovementLineNumber && !a.IsVoided && a.AllocatedAt <= row.AllocatedAt).SumAsync(a => a.AllocatedQty, ct);
                // The history check runs while the receipt scope, when opened, is still held.
                await VerifyHistoryAsync("receipt receipt");
                // Rejects when this return is more than the consumed total that can cover it.
                if (verifiedQuantity > consumed) return Result<WarrantyClaimDto>.Invalid("Supplier replacement quantity is missing, short, already consumed, or precedes this stock return.");
            }
            // Unlike the receipt scope, this scope on the outward movement opens on Npgsql
            // regardless of allocation totals.
            AuditLedger.Affects? scope = null; if (_ctx.Database.IsNpgsql()) scope = _ledger.LiveExact(Guid.Parse($"00000000-0000-0000-0003-{_tenant.CompanyId.ToString("N")[^12..]}"), recordingSource.Movement!.Kind.ToString(), recordingSource.Movement.Id, range: new AuditLedger.InstantRange(recordingSource.Movement.Number, recordingSource.Movement.Number));
            using (scope)
            {
                // This sums what other claims already hold, as non-voided allocations, on the same
                // outward line.
                var overlapping = await _ctx.ClaimStockAllocations.Where(a => a.CompanyId == _tenant.CompanyId && a.BranchId == _tenant.BranchId && !a.IsVoided && a.StockMovementId == recordingSource.MovementId && a.StockMovementLineNumber == recordingSource.Number && a.ClaimId != claim.Id).SumAsync(a => a.AllocatedQty, ct);
                await VerifyHistoryAsync("claim recording slot (outward original or earlier replacement row)");
                // The limit is this claim's allocations from the Received-only list. For example,
                // a return of 2 plus 1 held by other claims gives 3, which exceeds an allocation
                // of 2 and is rejected.
                if (verifiedQuantity + overlapping > alloc.Where(a => a.ClaimId == row.ClaimId).Sum(a => a.AllocatedQty)) return Result<WarrantyClaimDto>.Invalid("Overlapping claims would spend this claim's stock return quantity more than once.");
                if (_ctx.Database.IsNpgsql()) await CovidenceAsync(recordingSource.MovementId, recordingSource.Number, FirstDataWrite(), FirstDataWrite());
            }
            // Proof fields are filled only for an exact serial match. A serial-tracked product or
            // a serial match records a maximum of 1 in the Quantity measure; otherwise the
            // record's quantity and measure are copied.
            claim.Status = WarrantyClaimStatus.Received;
            claim.SerializedProofMovementId = serializedMatch is null ? null : recordingSource.MovementId;
            claim.SerializedProofLineNumber = serializedMatch is null ? null : recordingSource.Number;
            claim.RecordedMaxQuantity = product.TrackSerial || serializedMatch is not null ? 1 : wm!.Quantity;
            claim.RecordedMeasure = product.TrackSerial || serializedMatch is not null ? WarrantyMeasure.Quantity : wm!.Measure;
            _ledger.Model(claim);
            await _ctx.SaveChangesAsync(ct);
            // The claim is marked unchanged after saving so the later SaveChanges writes only the
            // stock counters.
            _ledger.MarkUnchanged(claim);
        }
        finally { _money.ResumeValidation(); }
        try
        {
            // The inner request, with no serial, produces the customer number for the outer
            // request. Both requests use the record's start and end dates, or the business date
            // when there is no record.
            var nq = new NumberingRequest("WCL", "WarrantyClaim", wm?.StartDate ?? busDate, wm?.EndDate ?? busDate, "Code", await _numbering.GetNumberingInstantAsync(new NumberingRequest("WCL", "WarrantyClaim", wm?.StartDate ?? busDate, wm?.EndDate ?? busDate, "Code", busDate, []), ct), [new NumberingSerial(input.Serial?.Trim() ?? "")]);
            // With a serial, the movement's business date and time of day are attached to the
            // request.
            if (!string.IsNullOrWhiteSpace(input.Serial)) nq = nq with { Serial = [new NumberingSerial(input.Serial.Trim())], SerialMovementNumber = busDate, SerialMovementTimeOfDay = busTod };
            await _numbering.GetNumberingInstantAsync(nq, ct);
            // AllocatedQty is replaced by the claim's non-voided total. LiveClaimCount rises by
            // one on a move from 0 to a positive total and falls by one on a move back to 0. For
            // example, 0 to 2 adds 1, 2 to 0 subtracts 1, and 2 to 3 leaves it unchanged.
            var old = scopedStock.AllocatedQty;
            var neu = await _ctx.ClaimStockAllocations.Where(a => a.ClaimId == row.ClaimId && !a.IsVoided).SumAsync(a => a.AllocatedQty, ct);
            scopedStock.AllocatedQty = neu;
            scopedStock.LiveClaimCount += old == 0 && neu > 0 ? 1 : neu == 0 && old > 0 ? -1 : 0;
            _ledger.Model(scopedStock);
            await _ctx.SaveChangesAsync(ct);
            var assignedNumber = claim.Number;
            // The name lookups use FirstAsync and throw when the party, product or variant row is
            // missing. The allocated quantity reported is that of the chosen allocation row only.
            return Result<WarrantyClaimDto>.Ok(new WarrantyClaimDto(claim.Id, assignedNumber, claim.Status, claim.ReceivedOn, claim.ExpectedOn, await _ctx.Parties.Where(x => x.Id == claim.PartyId).Select(x => x.Name).FirstAsync(ct), await _ctx.Products.Where(x => x.Id == claim.ProductId).Select(x => x.Name).FirstAsync(ct), claim.VariantId is null ? "" : await _ctx.ProductVariants.Where(x => x.Id == scopedStock.VariantId).Select(x => x.Name).FirstAsync(ct), claim.Serial, claim.Fault, "", claim.DispatchInvoiceId, "", row.AllocatedQty, claim.RowVersion));
        }
        finally
        {
            // This runs on every exit from the try, so the claim's RowVersion is refreshed even
            // when building the DTO throws.
            claim.RowVersion = await _ctx.Database.SqlQuery<byte[]>($"SELECT row_version AS \"Value\" FROM tenancy.\"WarrantyClaims\" WHERE id = {claim.Id}").SingleAsync(ct);
            _ledger.MarkUnchanged(claim);
        }
    }
    /// <summary>
    /// Only Received claims dispatch, and not with a date before ReceivedOn; the same day is
    /// allowed. Out-of-warranty claims produce one confirmed vendor invoice. Other claims produce
    /// one confirmed credit note per supplier party in their consumption rows. Either way the claim
    /// ends Dispatched, and the purchase document numbers appear only in the returned DTO.
    /// </summary>
    public async Task<Result<WarrantyClaimDto>> DispatchAsync(Guid claimId, DateOnly dispatchedOn, CancellationToken ct)
    {
        _ledger.Begin();
        _money.SuspendValidation();
        try
        {
            var claim = await _ctx.Claims.FirstAsync(x => x.Id == claimId, ct);
            _ledger.Scanned<BusinessPlatform.Domain.Stock.StockMovement>(claim.Created);
            _ledger.Scanned<BusinessPlatform.Domain.Stock.StockMovementLine>(claim.CreatedAt);
            // Verification runs before the status and date checks, so it also runs for claims that
            // are then rejected.
            await VerifyWarrantyAndItemsAsync(claim);
            if (claim.Status != WarrantyClaimStatus.Received) return Result<WarrantyClaimDto>.Invalid("Only received claims can be dispatched.");
            if (dispatchedOn < claim.ReceivedOn) return Result<WarrantyClaimDto>.Invalid("Dispatch date cannot be before the claim was received.");
            var partyName = await _ctx.Parties.Where(x => x.Id == claim.PartyId).Select(x => x.Name).FirstAsync(ct);
            var invoiceNumber = string.Empty;
            if (claim.OutOfWarranty)
            {
                // A variant is required because the invoice line is built from it, with quantity 1
                // and zero amounts.
                if (claim.VariantId is null) return Result<WarrantyClaimDto>.Invalid("Out-of-warranty repair dispatch requires an actual variant.");
                var invoicing = new PurchaseDocumentService(_ctx, _ledger, _tenant, _numbering, _money, _eta, _timeBackfill);
                var created = await invoicing.CreateAsync(new CreateDocument(PurchaseDocumentKind.Invoice, claim.VendorPartyId!.Value, claim.Number, claim.ReceivedOn, dispatchedOn, [new DocumentLineInput(claim.VariantId.Value, null, null, 1, 0, 0, 0, RowVersion: [])]), ct);
                if (!created.Success) return Result<WarrantyClaimDto>.Invalid(created.Error!);
                // The confirmed document is found by SourceClaimId. Single throws if that claim
                // has zero or several purchase documents.
                var posted = await invoicing.ConfirmAsync(_ctx.PurchaseDocuments.Where(x => x.SourceClaimId == claimId).Select(x => x.Id).Single(), ct);
                if (!posted.Success) return Result<WarrantyClaimDto>.Invalid(posted.Error!);
                invoiceNumber = (await _ctx.PurchaseDocuments.Where(x => x.SourceClaimId == claimId).Select(x => x.Number).SingleAsync(ct))!;
            }
            else
            {
                // An empty consumption list means nothing was returned to a supplier, so there is
                // nothing to credit.
                var consumption = await _ctx.ClaimStockConsumptions.Where(c => c.ClaimId == claimId).ToListAsync(ct);
                if (consumption.Count == 0) return Result<WarrantyClaimDto>.Invalid("Nothing has been returned to supplier for this claim.");
                var invoicing = new PurchaseDocumentService(_ctx, _ledger, _tenant, _numbering, _money, _eta, _timeBackfill);
                var drafts = new List<PurchaseDocument>();
                // Rows are grouped by PartyId, so each supplier gets its own credit note holding
                // all of that supplier's rows.
                foreach (var party in consumption.GroupBy(c => c.PartyId))
                {
                    var lines = new List<DocumentLineInput>();
                    var number = 0;
                    foreach (var c in party)
                    {
                        number++;
                        // Each line keeps its links to the stock movement, the sales invoice line
                        // and the original supplier invoice line, and uses the fixed stock-return
                        // price. A null serial becomes an empty string.
                        lines.Add(new DocumentLineInput(c.VariantId, null, null, c.Quantity, 0, 0, PurchaseDocumentLine.WarrantyClaimStockReturnApplicationPrice, RowVersion: [], SourceMovementId: c.StockMovementId, SourceMovementLineNumber: c.StockMovementLineNumber, SalesInvoiceId: c.SourceInvoiceId, SalesInvoiceLineId: c.SourceLineId, SalesInvoiceLineNumber: c.SourceLineNumber) with { Serial = c.Serial ?? "", SupplierReturnNote = claim.Number, OriginalSupplierInvoiceLineId = c.OriginalSupplierInvoiceLineId, OriginalSupplierInvoiceLineNumber = c.OriginalSupplierInvoiceLineNumber });
                    }
                    var created = await invoicing.CreateAsync(new CreateDocument(PurchaseDocumentKind.CreditNote, party.Key, claim.Number, claim.ReceivedOn, dispatchedOn, lines), ct);
                    if (!created.Success) return Result<WarrantyClaimDto>.Invalid(created.Error!);
                    // The draft is reloaded with its lines so that it can be confirmed once every
                    // draft exists.
                    drafts.Add(await _ctx.PurchaseDocuments.Include(x => x.Lines).SingleAsync(x => x.Id == created.Value!.Id, ct));
                }
                // Only the confirmations run inside this transaction. An early return disposes it
                // uncommitted, which EF Core rolls back. The drafts created above are outside it.
                await using var repairTx = await _ctx.Database.BeginTransactionAsync(ct);
                foreach (var draft in drafts)
                {
                    var posted = await invoicing.ConfirmAsync(draft.Id, ct);
                    if (!posted.Success) return Result<WarrantyClaimDto>.Invalid(posted.Error!);
                }
                var repairNumbers = await _ctx.PurchaseDocuments.Where(x => x.SourceClaimId == claimId).Select(x => x.Number).ToListAsync(ct);
                // The numbers of every purchase document sourced from this claim are joined with
                // commas.
                invoiceNumber = string.Join(",", repairNumbers);
                await repairTx.CommitAsync(ct);
            }
            claim.Status = WarrantyClaimStatus.Dispatched;
            // DispatchInvoiceId is cleared. The document numbers travel only in the DTO's invoice
            // text.
            claim.DispatchInvoiceId = null;
            _ledger.Model(claim);
            await _ctx.SaveChangesAsync(ct);
            // The dispatch DTO leaves product and variant names empty and reports an allocated
            // quantity of zero.
            return Result<WarrantyClaimDto>.Ok(new(claim.Id, claim.Number, claim.Status, claim.ReceivedOn, claim.ExpectedOn, partyName, "", "", claim.Serial, claim.Fault, invoiceNumber, null, "", 0, claim.RowVersion));
        }
        finally { _money.ResumeValidation(); }
    }
    /// <summary>
    /// This is the same condition OutForRepairAsync filters on, applied in memory to set each list
    /// item's open-vendor flag.
    /// </summary>
    static bool VendorOpen(WarrantyClaim c) => c.OutOfWarranty && c.VendorPartyId is not null && c.Status != WarrantyClaimStatus.Dispatched;
    public async Task<Result<IReadOnlyList<WarrantyClaimListItem>>> ReadyForDispatchAsync(CancellationToken ct)
        => Result<IReadOnlyList<WarrantyClaimListItem>>.Ok(await List(_ctx.Claims.AsNoTracking().Where(c => c.Status == WarrantyClaimStatus.Received), ct));
    public async Task<Result<IReadOnlyList<WarrantyClaimListItem>>> OutForRepairAsync(CancellationToken ct)
        => Result<IReadOnlyList<WarrantyClaimListItem>>.Ok(await List(_ctx.Claims.AsNoTracking().Where(c => c.OutOfWarranty && c.VendorPartyId != null && c.Status != WarrantyClaimStatus.Dispatched), ct));
    async Task<IReadOnlyList<WarrantyClaimListItem>> List(IQueryable<WarrantyClaim> q, CancellationToken ct)
    {
        // Only the 50 most recently received claims are returned. Party and product names come
        // from correlated subqueries and are null when the row is missing.
        var page = await q.OrderByDescending(c => c.ReceivedOn).Take(50).Select(c => new { C = c, PartyName = _ctx.Parties.Where(p => p.Id == c.PartyId).Select(p => p.Name).FirstOrDefault(), Product = _ctx.Products.Where(p => p.Id == c.ProductId).Select(p => p.Name).FirstOrDefault() }).ToListAsync(ct);
        var vendorIds = page.Where(r => r.C.VendorPartyId != null).Select(r => r.C.VendorPartyId!.Value).Distinct().ToList();
        // Every variant name is loaded into memory for lookup by id.
        var variants = await _ctx.ProductVariants.AsNoTracking().ToDictionaryAsync(v => v.Id, v => v.Name, ct);
        var vendors = await _ctx.Parties.AsNoTracking().Where(p => vendorIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Variant and vendor names are null when the claim has no id for them or when the id is
        // absent from the dictionaries.
        return [.. page.Select(r => new WarrantyClaimListItem(r.C.Id, r.C.Number, r.C.Status, r.C.ReceivedOn, r.C.ExpectedOn, r.PartyName, r.Product, r.C.VariantId is null ? null : variants.GetValueOrDefault(r.C.VariantId.Value), r.C.Serial, r.C.Fault, r.C.VendorPartyId is null ? null : vendors.GetValueOrDefault(r.C.VendorPartyId.Value), r.C.OutOfWarranty, r.C.ReplacedFromStock, VendorOpen(r.C)))];
    }
    /// <summary>
    /// Skip is clamped to at least 0. Take outside 1 to 50 becomes 50, so 0 or 80 gives 50 and 20
    /// stays 20. A record's open claim is the first undispatched claim pointing at it whose number
    /// matches no movement in the tenant. A warranty counts as unlimited only with no end date and
    /// a Lifetime unit. Otherwise it is active while EndDate is today or later; a null EndDate is
    /// not active.
    /// </summary>
    public async Task<Result<PagedResult<WarrantyLookupItem>>> LookupWarrantiesAsync(int skip, int take, CancellationToken ct) { skip = Math.Max(0, skip); take = take is <= 0 or > 50 ? 50 : take; var open = await _ctx.Claims.AsNoTracking().Where(c => !_ctx.Movements.Any(m => m.CompanyId == _tenant.CompanyId && m.BranchId == _tenant.BranchId && m.Number == c.Number) && c.Status != WarrantyClaimStatus.Dispatched).Select(c => new { c.Id, c.Number, RecordId = c.RecordId ?? Guid.Empty }).ToListAsync(ct); var variants = await _ctx.ProductVariants.AsNoTracking().ToDictionaryAsync(v => v.Id, v => v.Name, ct); var q = _ctx.WarrantyRecords.AsNoTracking().Include(w => w.SalesInvoice); var today = _tenant.Today; var page = await q.OrderByDescending(w => w.SalesInvoice!.Date).Skip(skip).Take(take).Select(w => new { W = w, Number = w.SalesInvoice!.Number, PartyId = w.CustomerId!.Value, PartyName = w.Customer!.Name, Phone = w.Customer.Phone ?? w.Customer.Mobile, Product = w.Product!.Name, Serial2 = w.Serial2 }).ToListAsync(ct); return Result<PagedResult<WarrantyLookupItem>>.Ok(new([.. page.Select(r => { var o = open.FirstOrDefault(x => x.RecordId == r.W.Id); var unlimited = r.W.EndDate is null && r.W.Unit == WarrantyUnit.Lifetime; return new WarrantyLookupItem(r.W.Id, r.W.SalesInvoiceId, r.Number, r.PartyId, r.PartyName, r.Phone, r.W.ProductId, r.Product, r.W.VariantId, r.W.VariantId is null ? null : variants.GetValueOrDefault(r.W.VariantId.Value), r.W.Serial ?? "", r.Serial2, r.W.StartDate, r.W.EndDate, unlimited, unlimited || r.W.EndDate >= today, o?.Id, o?.Number); })], null)); }
}
