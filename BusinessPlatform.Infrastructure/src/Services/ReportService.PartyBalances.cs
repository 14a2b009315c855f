/*
 * Builds a report of non-zero party balances, splitting debtors from parties holding prepayments,
 * with a total for each list. A private helper takes each party's balance minus its open bills and
 * spreads what is left over that party's active due transactions, newest first, giving per-date
 * amounts.
 */
using BusinessPlatform.Application.Reports;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<PartyBalancesReport> PartyBalancesAsync(CancellationToken ct)
    {
        // System party'lar (IsSystemWalkIn — "Naqd Mijoz") qarzdorlikka aralashmaydi.
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn && p.Balance != 0)
            .Select(p => new PartyBalanceRow(p.Id, p.Name, p.Phone, p.Balance))
            .ToListAsync(ct);

        // Balances within 0.001 of zero appear in neither list, so tiny rounding residues are
        // ignored.
        var debtors = parties.Where(p => p.Balance > 0.001m)
            .OrderByDescending(p => p.Balance).ToList();
        // Ascending order puts the largest prepayment first; negating it afterwards keeps that
        // order in positive figures.
        var prepayments = parties.Where(p => p.Balance < -0.001m)
            .OrderBy(p => p.Balance)
            .Select(p => p with { Balance = -p.Balance })      // avans — musbat ko'rinish
            .ToList();

        return new PartyBalancesReport(debtors, prepayments,
            debtors.Sum(p => p.Balance), prepayments.Sum(p => p.Balance));
    }

    /// <summary>
    /// Mijoz qarzidan ochiq hisoblar ayirilgach qolgan qismi — eng yangi qarz harakatlariga taqsimlanadi.
    /// </summary>
    private async Task<List<(Guid PartyId, DateOnly Date, decimal Amount)>> UncoveredDuesAsync(
        List<(Guid PartyId, DateOnly Date, decimal Amount)> openBills, CancellationToken ct)
    {
        var dues = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.PartyId != null && t.Due > 0 && t.CancelledAtUtc == null)
            .Select(t => new { PartyId = t.PartyId!.Value, t.Date, t.Due, t.CreatedAtUtc })
            .ToListAsync(ct);
        // With no dues there is nothing to allocate, so the balance lookup is skipped.
        if (dues.Count == 0) return new List<(Guid PartyId, DateOnly Date, decimal Amount)>();

        var ids = dues.Select(d => d.PartyId).Distinct().ToList();
        var balances = await _db.PartiesForDocuments.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Balance, ct);
        var billed = openBills.GroupBy(b => b.PartyId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Amount));

        var result = new List<(Guid PartyId, DateOnly Date, decimal Amount)>();
        foreach (var group in dues.GroupBy(d => d.PartyId))
        {
            // A party missing from either dictionary counts as zero, e.g. balance 100 with bills
            // 30 gives 70 to spread.
            var remaining = balances.GetValueOrDefault(group.Key) - billed.GetValueOrDefault(group.Key);
            foreach (var due in group.OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc))
            {
                // Continuing the example, dues of 50 then 40 yield 50 and 20, then the loop stops;
                // a remainder that starts at 0.005 or below adds nothing.
                if (remaining <= 0.005m) break;
                var take = Math.Min(remaining, due.Due);
                result.Add((group.Key, due.Date, take));
                remaining -= take;
            }
        }
        return result;
    }
}
