/*
 * Computes the current user's payment count with inbound and outbound totals, and loads party
 * names for a set of ids in a single query. Both queries limit results to the current business.
 * The summary is also limited to the user's branch and, for a van seller, the van's cash account.
 * A small record carries a purchase id, amounts, rate and an optional ledger account.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
  /// <summary>Batch-load party names (tenant-scoped, no N+1).</summary>
  private async Task<Dictionary<Guid, string>> ResolvePartyNamesAsync(
      IEnumerable<Guid?> partyIds, CancellationToken ct)
  {
    // Null ids are dropped and duplicates removed, so {A, null, A} becomes [A] before the IN-list
    // query.
    var ids = partyIds.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
    // An empty id list returns an empty dictionary without querying the database.
    if (ids.Count == 0) return new();
    // IgnoreQueryFilters removes global filters, so the explicit CurrentBusinessId comparison is
    // what keeps other businesses' parties out.
    return await _db.Parties.AsNoTracking().IgnoreQueryFilters()
        .Where(pt => pt.BusinessId == _db.CurrentBusinessId && ids.Contains(pt.Id))
        .Select(pt => new { pt.Id, pt.Name })
        .ToDictionaryAsync(a => a.Id, a => a.Name, ct);
  }

  /// <summary>
  /// Payment count and inbound / outbound totals visible to the current user
  /// (branch filter; a van seller sees only the van's cash account).
  /// </summary>
  public async Task<PaymentSummaryDto> SummaryAsync(CancellationToken ct)
  {
    var access = await _branch.GetAsync(ct);
    var branch = access.FilterBranchId;
    var van = access.IsVanSeller;
    // When there is no van, the fallback keeps the comparison value non-nullable.
    var vanCash = access.Van?.CashAccountId ?? Guid.Empty;

    // Grouping and summing run in the database, returning one row per direction present among
    // non-voided payments.
    var rows = await _db.Payments.AsNoTracking()
        .Where(bx => branch == null || bx.BranchId == branch)
        .Where(p => !van || p.FinancialAccountId == vanCash)
        .Where(p => p.Status != DocumentStatus.Voided)
        .GroupBy(p => p.Direction)
        .Select(g => new { Direction = g.Key, Amount = g.Sum(x => x.Amount), Count = g.Count() })
        .ToListAsync(ct);

    // Directions other than In or Out still add to the count but to neither total.
    var inbound = rows.Where(g => g.Direction == PaymentDirection.In).Sum(g => g.Amount);
    var outbound = rows.Where(g => g.Direction == PaymentDirection.Out).Sum(g => g.Amount);
    return new PaymentSummaryDto(rows.Sum(g => g.Count), inbound, outbound);
  }
}

internal sealed record LcRetirement(
    Guid PurchaseId, decimal ForeignAmount, decimal Rate, decimal MarginUsed, Guid? LoanLedgerAccountId);
