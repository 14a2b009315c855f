using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<SalesPersonReport> SalesPerformanceAsync(
        DateOnly from,
        DateOnly to,
        Guid? onlyEmployeeId,
        bool isSelfOnly,
        CancellationToken ct)
    {
        // Sets the branch scope used by the filters below, so it must run before any query is
        // built.
        await ScopeBranchAsync(ct);
        // Em modo "só o próprio", se o utilizador não tem registo de vendedor isso
        // IGNORA o filtro — devolveria os números de toda a loja a quem estava à espera
        // apenas dos seus. Melhor mostrar vazio que errado.
        if (isSelfOnly && onlyEmployeeId is null)
        {
            // An empty report marked as self-only, because an absent employee id would drop the
            // salesperson filter and expose the whole store's figures.
            return new SalesPersonReport(from, to, Array.Empty<SalesPersonRow>(),
                decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero,
                IsSelfOnly: true, Items: null);
        }

        // Filtros directos (SalesPersonId na própria venda).
        var inv = _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= from && i.Date <= to && (int)i.Status != (int)DocumentStatus.Cancelled);
        // When one employee is requested, invoices, returns and cancelled returns are all filtered
        // to them, so the figures stay consistent.
        if (onlyEmployeeId is { } meId)
            inv = inv.Where(i => i.SalesPersonId == meId);

        // Agregação SQL (group-by + sum) em vez de carregar a tabela.
        var sales = await inv
            .GroupBy(i => i.SalesPersonId)
            .Select(g => new
            {
                EmployeeId = g.Key,
                Invoices = g.Count(),
                Gross = g.Sum(i => i.GrandTotal - i.TaxTotal - i.ReimbursableTotal - i.ConsignmentTotal),
                Collected = g.Sum(i => i.PaidAmount),
                Due = g.Sum(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled),
            })
            .ToListAsync(ct);

        var ret = _db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Date >= from && r.Date <= to);
        // Devoluções canceladas no período: voltam a contar a favor do vendedor.
        var cancelled = _db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => ReturnEvents.CancelledIn(_db, from, to).Any(c => c.ReturnId == r.Id));
        // Filtros directos.
        if (onlyEmployeeId is { } meId2)
        {
            ret = ret.Where(r => r.SalesPersonId == meId2);
            cancelled = cancelled.Where(r => r.SalesPersonId == meId2);
        }

        // A return's goods total is used when positive, otherwise its grand total, and tax is
        // taken off either way.
        var refunds = await ret
            .GroupBy(r => r.SalesPersonId)
            .Select(g => new
            {
                EmployeeId = g.Key,
                Amount = g.Sum(r => (r.GoodsTotal > decimal.Zero ? r.GoodsTotal : r.GrandTotal) - r.TaxTotal),
            })
            .ToListAsync(ct);
        // Cancelled returns are summed negated so that, merged with the refunds, a return that was
        // cancelled within the period counts back in the salesperson's favour. A return both made
        // and cancelled in the range nets to zero.
        var retNo = await cancelled
            .GroupBy(r => r.SalesPersonId)
            .Select(g => new
            {
                EmployeeId = g.Key,
                Amount = -g.Sum(r => (r.GoodsTotal > decimal.Zero ? r.GoodsTotal : r.GrandTotal) - r.TaxTotal),
            })
            .ToListAsync(ct);
        // Refunds and cancelled returns are merged per key. A null salesperson becomes Guid.Empty
        // so it can be a dictionary key, matching the Guid.Empty key used for sales rows below.
        var refundByEmp = refunds.Concat(retNo)
            .GroupBy(x => x.EmployeeId ?? Guid.Empty)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Juntamos tudo numa chave (Guid); Guid.Empty marca o caso da fatura sem vendedor.
        if (sales.Count == 0 && refundByEmp.Count == 0)
            return new SalesPersonReport(from, to, Array.Empty<SalesPersonRow>(),
                decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, isSelfOnly, null);

        // Nomes, em UMA consulta (IN), e só dos IDs que aparecem — em vez de um
        // Find por vendedor. IgnoreQueryFilters: o vendedor pode estar inactivo,
        // o nome tem de continuar a aparecer no relatório histórico.
        var ids = sales.Select(s => s.EmployeeId)
            .Concat(refundByEmp.Keys.Select(k => (Guid?)k))
            .Where(id => id is not null && id != Guid.Empty)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        // The lookup is skipped when the only keys are Guid.Empty or null, so no query runs with
        // an empty IN list.
        var names = ids.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.Employees.AsNoTracking().IgnoreQueryFilters()
                .Where(e => ids.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.FullName, ct);

        // Meta activa do vendedor que cobre o período — e só UMA por vendedor. Se
        // houver várias, fica a de período mais curto.
        var targets = ids.Count == 0
            ? new Dictionary<Guid, Domain.Hr.SalesTarget>()
            : (await _db.SalesTargets.AsNoTracking()
                .Where(t => t.IsActive && ids.Contains(t.EmployeeId)
                    && t.StartDate <= from && t.EndDate >= to)
                .ToListAsync(ct))
              .GroupBy(t => t.EmployeeId)
              .ToDictionary(g => g.Key,
                  g => g.OrderBy(t => t.EndDate.DayNumber - t.StartDate.DayNumber).First());

        // Ranking by net, highest first, happens only after the returns-only rows are appended, so
        // they are sorted in too.
        var rows = new List<SalesPersonRow>(sales.Count);
        foreach (var s in sales)
        {
            // A sale with no salesperson maps to Guid.Empty, so it picks up refunds that also have
            // no salesperson.
            var key = s.EmployeeId ?? Guid.Empty;
            var refund = refundByEmp.GetValueOrDefault(key);
            // Net can go negative when refunds in the period exceed gross sales.
            var net = s.Gross - refund;
            targets.TryGetValue(key, out var target);
            rows.Add(new SalesPersonRow(
                s.EmployeeId,
                s.EmployeeId is { } eid ? names.GetValueOrDefault(eid, "—") : "",
                s.Invoices,
                s.Gross,
                refund,
                net,
                s.Collected,
                Math.Max(decimal.Zero, s.Due),
                s.Invoices == 0 ? 0m : Math.Round(s.Gross / s.Invoices, 2),
                target?.TargetAmount ?? 0m,
                target == null ? 0m : SalesCommission.Percent(target.TargetAmount, net),
                target == null ? 0m : SalesCommission.Earned(target.CommissionMode, target.CommissionPercent, target.TargetAmount, net),
                target?.Period));
        }
        // Vendedores que TÊM devoluções mas não aparecem na tabela de vendas: têm
        // de aparecer, com o negativo. Era a causa de o total do relatório não
        // bater certo com a soma das linhas todas — comissão e total ignoravam-nas.
        foreach (var (key, refund) in refundByEmp)
        {
            // Skips salespeople who already have a sales row, so each key yields one row and
            // refunds are never counted twice.
            if (rows.Any(r => (r.EmployeeId ?? Guid.Empty) == key)) continue;
            // Row for a salesperson with returns but no sales in the range. Net is the negated
            // refund, e.g. a refund of 120 gives a net of -120, so the report totals still equal
            // the sum of the rows.
            rows.Add(new SalesPersonRow(
                key == Guid.Empty ? null : key,
                key == Guid.Empty ? "" : names.GetValueOrDefault(key, "—"),
                0, 0m, refund, -refund, 0m, 0m, 0m, 0m, 0m, 0m, null));
        }
        rows = rows.OrderByDescending(r => r.Net).ToList();

        // Os produtos SÓ quando há um único vendedor — com vários, agregar
        // isto não faz sentido para avaliar ninguém.
        IReadOnlyList<SalesPersonItemRow>? items = onlyEmployeeId is { } itemsFor
            ? await ItemsSoldByAsync(itemsFor, from, to, ct)
            : null;

        // The totals are the sums of the final rows, so they always match the rows shown,
        // including the returns-only rows.
        return new SalesPersonReport(
            from,
            to,
            rows,
            rows.Sum(r => r.Net),
            rows.Sum(r => r.Collected),
            rows.Sum(r => r.Due),
            rows.Sum(r => r.Commission),
            isSelfOnly,
            items);
    }

    /// <summary>What one salesperson sold in the window, product by product, biggest first.</summary>
    private async Task<IReadOnlyList<SalesPersonItemRow>> ItemsSoldByAsync(Guid employeeId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var bills = _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.SalesPersonId == employeeId && i.Date >= from && i.Date <= to
                && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => i.Id);
        var sold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => bills.Contains(l.SalesInvoiceId))
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(l => l.QtyBase), Revenue = g.Sum(l => l.LineTotal) })
            .ToListAsync(ct);
        var ids = sold.Select(x => x.ProductId).ToList();
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.Sku }, ct);
        return sold.Select(x => new SalesPersonItemRow(x.ProductId, products.GetValueOrDefault(x.ProductId)?.Name ?? "",
                products.GetValueOrDefault(x.ProductId)?.Sku ?? "", x.Qty, x.Revenue))
            .OrderByDescending(r => r.Revenue).ToList();
    }
}
