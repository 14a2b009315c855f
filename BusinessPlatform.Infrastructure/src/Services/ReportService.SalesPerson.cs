using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<SalesPersonReport> GetSalesPersonReportAsync(DateOnly from, DateOnly to, Guid branchId, CancellationToken ct)
    {
        // Self-only filtering applies only when the visibility check returns both the flag and an
        // employee id; a self-only flag without an id falls through to the unfiltered queries.
        var (isSelfOnly, onlyEmployeeId) = GetVisibilitySelf();

        // Hedef'leri PlasiyerIds array üzerinden target tablosuna göre topla.
        var targets = _db.SalesTargets.AsNoTracking()
            .Where(t => t.StartDate <= to && t.EndDate >= from);
        if (isSelfOnly && onlyEmployeeId is not null)
        {
            var me = onlyEmployeeId.Value;
            // A self-only user sees company-wide targets with no scope, targets scoped to this
            // branch, and group or individual targets that list them. Any target with null
            // PlasiyerIds is excluded, even at company or branch level.
            targets = targets.Where(t => t.PlasiyerIds != null && (
                (t.TargetLevel == TargetLevel.Company && t.ScopeEntityId == null) ||
                (t.TargetLevel == TargetLevel.Branch && t.ScopeEntityId == branchId) ||
                ((t.TargetLevel == TargetLevel.Group || t.TargetLevel == TargetLevel.Individual) && t.PlasiyerIds.Contains(me))));
        }
        var targetList = await targets.ToListAsync(ct);

        // Satış kalemleri — filtreyi line bazında simüle ediyoruz.
        var linesQ = _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.AssignedEmployeeId != null)
            .Where(l => l.Invoice!.IssueDate >= from && l.Invoice.IssueDate <= to)
            .Where(l => l.Invoice!.TransferBranchId == branchId || l.Invoice.EntryBranchId == branchId);
        if (isSelfOnly && onlyEmployeeId is not null)
        {
            var me = onlyEmployeeId.Value;
            // Plasiyer tek kalemi aldıysa o satır da "kendi" kategoriye girsin (header veya line mismatch'i engelle).
            linesQ = linesQ.Where(l =>
                    l.Invoice!.AssignedEmployeeId == me ||
                    l.AssignedEmployeeId == me);
        }
        var rawLines = await linesQ
            .Select(l => new
            {
                EmployeeId = l.AssignedEmployeeId,
                l.InvoiceId,
                Total = l.TotalAmountWithVat,
                Net = l.Quantity * l.UnitPrice,
                NetMargin = l.Quantity * l.NetMargin
            })
            .ToListAsync(ct);
        // An invoice with several lines counts once here. Per-employee counts below are distinct
        // per employee, so an invoice whose lines go to two employees counts once for each.
        var salesCount = rawLines.Select(x => x.InvoiceId).Distinct().Count();
        var salesTotal = rawLines.Sum(x => x.Total);
        // This is quantity times unit price, summed across all lines.
        var salesNetWithVat = rawLines.Sum(x => x.Net);
        var salesNet = rawLines.Sum(x => x.NetMargin);
        // When not self-only, the first operand makes this filter pass every return. Returns are
        // matched on the invoice header's employee only, never on line assignment.
        var salesReturnAmount = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.ReturnDate >= from && r.ReturnDate <= to)
            .Where(r => r.Invoice!.TransferBranchId == branchId || r.Invoice.EntryBranchId == branchId)
            .Where(r => !isSelfOnly || r.Invoice!.AssignedEmployeeId == onlyEmployeeId)
            .SumAsync(r => r.ReturnAmount, ct);

        // Satıcı breakdown — line'lardan direkt çıkar.
        var byEmp = rawLines
            .GroupBy(x => x.EmployeeId)
            .Select(g => new { Id = g.Key, Sales = g.Sum(x => x.Total), InvoiceCount = g.Select(x => x.InvoiceId).Distinct().Count() })
            .OrderByDescending(e => e.Sales)
            .ToList();
        // Names are fetched only for employees that have sales lines. A null name becomes "—".
        var empNames = await _db.Employees.AsNoTracking()
            .Where(e => byEmp.Select(x => x.Id).Contains(e.Id))
            .Select(e => new { e.Id, Name = e.FirstName + " " + e.LastName })
            .ToDictionaryAsync(x => x.Id, x => x.Name ?? "—", ct);

        // The overall target sums every target that overlaps the period, including company and
        // branch targets, not only per-employee ones. Outside the self-only view, branch targets count
        // only for this branch, and group or individual targets only for employees with sales here.
        var branchEmpIds = byEmp.Select(x => x.Id).ToHashSet();
        var totalTargets = (isSelfOnly && onlyEmployeeId is not null)
            ? targetList
            : targetList.Where(t =>
                (t.TargetLevel == TargetLevel.Company && t.ScopeEntityId == null) ||
                (t.TargetLevel == TargetLevel.Branch && t.ScopeEntityId == branchId) ||
                ((t.TargetLevel == TargetLevel.Group || t.TargetLevel == TargetLevel.Individual) &&
                    (branchEmpIds.Contains(t.ScopeEntityId) ||
                     (t.PlasiyerIds != null && t.PlasiyerIds.Any(p => branchEmpIds.Contains(p)))))).ToList();
        var sumTargetAmount = totalTargets.Sum(t => t.TargetAmount);

        return new SalesPersonReport(
            IsSelfOnly: isSelfOnly,
            ByEmployee: byEmp.Select(e =>
            {
                // Eşleşen satıcı için bireysel + sıralı hedefleri topla (group dahil — bunlar bireysel satıcının hedef parçası).
                var sameTargets = targetList.Where(t =>
                    (t.TargetLevel == TargetLevel.Individual && t.ScopeEntityId == e.Id) ||
                    (t.TargetLevel == TargetLevel.Group && t.PlasiyerIds != null && t.PlasiyerIds.Contains(e.Id ?? Guid.Empty)))
                    .ToList();
                // Individual targets match on ScopeEntityId; group targets match on membership.
                // The full group amount is added for each member, not a share.
                var targetAmount = sameTargets.Sum(t => t.TargetAmount);
                return new SalesPersonRow(
                    EmployeeId: e.Id,
                    EmployeeName: empNames.GetValueOrDefault(e.Id ?? Guid.Empty, e.Id == Guid.Empty ? "(atanmamış)" : "—"),
                    SalesAmount: Math.Round(e.Sales, 2),
                    InvoiceCount: e.InvoiceCount,
                    TargetAmount: Math.Round(targetAmount, 2),
                    AchievementPercentage: targetAmount > 0
                        ? Math.Round(e.Sales / targetAmount * 100, 2)
                        : 0m);
            }).ToList(),
            TotalSales: Math.Round(salesTotal, 2),
            TotalSalesNetWithVat: Math.Round(salesNetWithVat, 2),
            TotalSalesNet: Math.Round(salesNet, 2),
            TotalReturns: Math.Round(salesReturnAmount, 2),
            TotalTarget: Math.Round(sumTargetAmount, 2),
            AchievementPercentage: sumTargetAmount > 0
                ? Math.Round(salesTotal / sumTargetAmount * 100, 2)
                : 0m);
    }

    public async Task<IReadOnlyList<SalesPersonItemRow>> GetSalesPersonItemBreakdownAsync(DateOnly from, DateOnly to, Guid branchId, Guid? employeeFilter, CancellationToken ct)
    {
        var (isSelfOnly, onlyEmployeeId) = GetVisibilitySelf();
        var myEmployeeId = onlyEmployeeId;

        // Aktif hedefler. Individual / Group hedefleri satışı yapan plasiyere atfedilmesi gerekir.
        var targets = _db.SalesTargets.AsNoTracking()
            .Where(t => t.StartDate <= to && t.EndDate >= from);
        // Unlike the summary report, this condition relies on && binding tighter than ||. The null
        // check still guards all three branches.
        if (isSelfOnly && myEmployeeId is not null)
        {
            var me = myEmployeeId.Value;
            targets = targets.Where(t => t.PlasiyerIds != null && (
                (t.TargetLevel == TargetLevel.Group || t.TargetLevel == TargetLevel.Individual) && t.PlasiyerIds.Contains(me) ||
                (t.TargetLevel == TargetLevel.Company && t.ScopeEntityId == null) ||
                (t.TargetLevel == TargetLevel.Branch && t.ScopeEntityId == branchId)));
        }
        else
        {
            // Admin genel görünüm: Individual/Group hedefleri her zaman bir plasiyere atfedilmeli (satış belgesindeki
            // atanmış plasiyer). Employee filtresi varsa yalnızca o satırlar gösterilir.
            if (employeeFilter is not null)
                targets = targets.Where(t =>
                    (t.TargetLevel == TargetLevel.Group || t.TargetLevel == TargetLevel.Individual) && t.PlasiyerIds != null && t.PlasiyerIds.Contains(employeeFilter.Value) ||
                    (t.TargetLevel == TargetLevel.Company && t.ScopeEntityId == null) ||
                    (t.TargetLevel == TargetLevel.Branch && t.ScopeEntityId == branchId));
        }
        var targetList = await targets.ToListAsync(ct);

        // Satır bazlı: EmployeeId olarak plasiyer atanmışsa onu, değilse fatura başlığındaki atanmış plasiyeri kullan.
        var raw = _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.Invoice!.IssueDate >= from && l.Invoice.IssueDate <= to)
            .Where(l => l.Invoice!.TransferBranchId == branchId || l.Invoice.EntryBranchId == branchId)
            .Select(l => new
            {
                EmployeeId = (Guid?)(l.AssignedEmployeeId ?? l.Invoice!.AssignedEmployeeId),
                l.InvoiceId,
                ItemId = l.ItemId,
                l.TotalAmountWithVat,
                // Net = iskontolu net satış: qty * unitPrice (KDV hariç). Brüt = iskontsuz: qty * unitPriceNoDiscount.
                NetSalesAmount = l.Quantity * l.UnitPrice,
                GrossSalesAmount = l.Quantity * l.UnitPriceNoDiscount
            });
        // An explicit employee filter takes precedence over the self-only rule.
        if (employeeFilter is not null)
            raw = raw.Where(x => x.EmployeeId == employeeFilter.Value);
        else if (isSelfOnly && myEmployeeId is not null)
        {
            var me = myEmployeeId.Value;
            // Satır firmasının atandığı plasiyer olabilir — onu da içeri al (header/line mismatch engeli).
            raw = raw.Where(x =>
                x.EmployeeId == me ||
                // Plasiyerin faturasındaki header'da atanmış olabilir — B2 ile tutarlı olsun
                _db.SalesInvoiceHeaders.AsNoTracking().Where(h => h.Id == x.InvoiceId)
                    .Select(h => h.AssignedEmployeeId).FirstOrDefault() == me);
        }
        var rows = await raw.ToListAsync(ct);

        var itemTargetQtyByEmployee = new Dictionary<Guid, decimal>();
        var itemTargetByEmployee = new Dictionary<Guid, decimal>();
        // Only group or individual targets with at least one listed plasiyer are split.
        foreach (var t in targetList.Where(t => t.TargetLevel is TargetLevel.Group or TargetLevel.Individual && t.PlasiyerIds is { Count: > 0 }))
        {
            // For group targets the ScopeEntityId is removed from the plasiyer list, and the target is split evenly
            // across the rest. For example, 9000 across 3 plasiyers gives 3000 each. If nobody
            // remains, the target is skipped.
            var plasiyers = t.PlasiyerIds!.Where(p => t.TargetLevel == TargetLevel.Individual || p != t.ScopeEntityId).ToList();
            if (plasiyers.Count == 0) continue;
            var perPlasiyerAmount = t.TargetAmount / plasiyers.Count;
            // A quantity share exists only for itemized targets; otherwise 0 is added.
            var perPlasiyerQty = t.Itemized ? t.TargetQuantity / plasiyers.Count : 0;
            foreach (var p in plasiyers)
            {
                // An employee named in several targets accumulates every share.
                itemTargetByEmployee[p] = itemTargetByEmployee.GetValueOrDefault(p) + perPlasiyerAmount;
                itemTargetQtyByEmployee[p] = itemTargetQtyByEmployee.GetValueOrDefault(p) + perPlasiyerQty;
            }
        }

        // Employees: hem fatura satıcısı (EmployeeId) hem target.AssignEdId — whitelist/hedef listesinde olup satış yapmamış plasiyerler
        // "(atanmamış)" yerine ad/namesoyad ile görünür.
        var empIds = rows.Select(r => r.EmployeeId ?? Guid.Empty)
            .Concat(itemTargetQtyByEmployee.Keys)
            .Concat(itemTargetByEmployee.Keys)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // Employee adı PII — RBAC self-only response'da sadece kendi adı.
        var scopeIds = (isSelfOnly && myEmployeeId is not null) ? new[] { myEmployeeId.Value } : empIds.ToArray();
        var employees = await _db.Employees.AsNoTracking()
            .Where(e => scopeIds.Contains(e.Id))
            .Select(e => new { e.Id, e.FirstName, e.LastName })
            .ToDictionaryAsync(e => e.Id, ct);

        // Lines without an employee group under Guid.Empty. Groups with a null or empty ItemId are
        // discarded.
        var lineItems = rows.GroupBy(r => (EmpId: r.EmployeeId ?? Guid.Empty, r.ItemId))
            .Where(g => string.IsNullOrEmpty(g.Key.ItemId) == false)
            .Select(g =>
            {
                var (empId, itemId) = g.Key;
                var displayEmpId = employees.ContainsKey(empId) || (isSelfOnly && myEmployeeId is not null && employeeFilter is null) ? (Guid?)empId : (Guid?)null;
                // Groups whose employee has no loaded name are dropped by the null filter that
                // follows. A self-only view without a filter keeps them: they are other employees'
                // lines on the user's own invoices, shown without the name.
                if (displayEmpId is null) return null!;
                return new
                {
                    EmployeeId = displayEmpId,
                    ItemId = itemId,
                    TargetedAmount = 0m, // Target already includes group-level weight
                    TotalSales = g.Sum(x => x.TotalAmountWithVat),
                    NetSalesAmount = g.Sum(x => x.NetSalesAmount),
                    GrossSalesAmount = g.Sum(x => x.GrossSalesAmount)
                };
            })
            .Where(l => l is not null)
            .ToList();

        var breakdown = new List<SalesPersonItemRow>(lineItems.Count);
        // Rows are ordered by VAT-inclusive sales, highest first.
        foreach (var l in lineItems.OrderByDescending(l => l.TotalSales))
        {
            // The employee-level target repeats on each of that employee's item rows. The employee
            // percentage compares one item's sales against that whole target.
            var itemTarget = itemTargetByEmployee.GetValueOrDefault(l.EmployeeId ?? Guid.Empty);
            breakdown.Add(new SalesPersonItemRow(
                EmployeeId: l.EmployeeId ?? Guid.Empty,
                EmployeeName: employees.TryGetValue(l.EmployeeId ?? Guid.Empty, out var e) ? $"{e.FirstName} {e.LastName}".Trim() : "—",
                ItemId: l.ItemId,
                ItemCode: null,
                ItemName: null,
                TargetedAmount: l.TargetedAmount,
                SoldAmount: Math.Round(l.TotalSales, 2),
                NetAmount: Math.Round(l.NetSalesAmount, 2),
                GrossAmount: Math.Round(l.GrossSalesAmount, 2),
                AchievementPercentage: l.TargetedAmount > 0 ? Math.Round(l.TotalSales / l.TargetedAmount * 100, 2) : 0m,
                EmployeeTargetTotal: Math.Round(itemTarget, 2),
                EmployeeTargetedQuantity: Math.Round(itemTargetQtyByEmployee.GetValueOrDefault(l.EmployeeId ?? Guid.Empty), 2),
                EmployeeRealizedTotal: Math.Round(l.TotalSales, 2),
                EmployeeAchievementPercentage: itemTarget > 0 ? Math.Round(l.TotalSales / itemTarget * 100, 2) : 0m,
                EmployeeNetSaleAmount: Math.Round(l.NetSalesAmount, 2)
                ));
        }

        return breakdown;
    }
}
