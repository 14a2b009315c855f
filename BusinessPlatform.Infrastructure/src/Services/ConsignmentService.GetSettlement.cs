/*
 * Builds a read-only settlement view. It loads the settlement with its charges and advances and
 * checks branch access. It then fetches the lot, the consignor's name, the paid-on account's name
 * and the consignor's open advance balance. Finally it packs the stored totals, plus the lot's
 * returned and wasted quantities, into one DTO.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    public async Task<Result<SettlementDto>> GetSettlementAsync(Guid id, CancellationToken ct)
    {
        var s = await _db.ConsignmentSettlements.AsNoTracking().Include(x => x.Charges).Include(x => x.Advances)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing settlement and a failed branch guard return the same not-found error.
        if (s is null || await _branch.GuardDocumentAsync(s.BranchId, ct) is not null) return Error.NotFound("Patti not found.");
        // FirstAsync throws if the lot row is absent, so this expects every settlement's lot to
        // exist.
        var lot = await _db.ConsignmentLots.AsNoTracking().Include(l => l.Lines).FirstAsync(l => l.Id == s.ConsignmentLotId, ct);
        var detail = await ToLotDtoAsync(lot, ct);
        var names = await PartyNamesAsync(new[] { s.ConsignorPartyId }, ct);
        var consignorName = names.GetValueOrDefault(s.ConsignorPartyId, "");
        // Query filters are bypassed, so the business match is added by hand; no match yields a
        // null name.
        var paidOnName = s.PaidOnAccountId is { } paOn
            ? await _db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking().Where(a => a.Id == paOn && a.BusinessId == _db.CurrentBusinessId)
                .Select(a => a.Name).FirstOrDefaultAsync(ct)
            : null;

        // Sums unapplied amounts over all of the consignor's non-cancelled advances, not only this
        // settlement's. For example, advances of 500 (200 applied) and 300 (300 applied) give 300.
        // The nullable cast turns an empty set into 0.
        var openAdvanceBalance = await _db.ConsignmentAdvances.AsNoTracking()
            .Where(a => a.ConsignorPartyId == s.ConsignorPartyId && a.Status != DocumentStatus.Cancelled)
            .SumAsync(a => (decimal?)(a.Amount - a.AppliedAmount), ct) ?? 0m;

        // Totals come as stored on the settlement rather than recomputed. Charges are ordered by
        // LineNo, and the returned and wasted quantities are summed across the lot's lines.
        var figures = new SettlementFigures(s.GrossSales, s.QtySold, s.CommissionPercent, s.CommissionPerUnit,
            s.CommissionAmount,
            s.Charges.OrderBy(c => c.LineNo).Select(c => new SettlementChargeDto(c.Label, c.KeptByArat, c.RatePerUnit, c.Amount)).ToList(),
            s.ChargesKept, s.ChargesPaidOn, openAdvanceBalance, s.AdvanceApplied, s.NetPayable,
            lot.Lines.Sum(l => l.QtyReturned), lot.Lines.Sum(l => l.QtyWasted));
        return Result.Success(new SettlementDto(s.Id, s.Number, lot.Id, lot.Number, s.ConsignorPartyId,
            consignorName, s.Date, s.Status, figures, paidOnName, s.Note, detail.Sales, detail.Lines));
    }
}
