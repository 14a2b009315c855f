using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<OnlineStoreReport> OnlineStoreAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Órdenes reales de la tienda web (pedidos + estado), para que el reporte mida pedidos
        // reales y cómo cierran (confirmar vs anular).
        var orders = await _db.StorefrontOrders.AsNoTracking()
            .Where(o => o.Date >= from && o.Date <= to)
            .Select(o => new { o.Id, o.Date, o.Status, o.Total, o.PartyId, o.SalesInvoiceId })
            .ToListAsync(ct);

        // "Total facturado" = el importe FISCAL real. Mejor que el total de la orden: una factura
        // anulada (status 9) deja de contar. Si la orden tiene varios comprobantes, se suman todos.
        var invoiceIds = orders.Where(o => o.SalesInvoiceId.HasValue).Select(o => o.SalesInvoiceId!.Value).ToList();
        // With no linked invoices the query is skipped and billed is 0. The sum comes from invoice
        // totals, not order totals, so it can differ from revenue.
        var billed = invoiceIds.Count == 0 ? 0m : await _db.SalesInvoices.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.Id) && i.Status != DocumentStatus.Cancelled)
            .SumAsync(i => i.GrandTotal, ct);

        var orderIds = orders.Select(o => o.Id).ToList();
        // "Vendidos" y "ingresos" cuentan solo pedidos vigentes — lo anulado no fue una venta.
        var live = orders.Where(o => o.Status != StorefrontOrderStatus.Cancelled).Select(o => o.Id).ToHashSet();
        // An empty order list skips the query, since the line lookup needs at least one id.
        var lines = orderIds.Count == 0 ? [] : await _db.StorefrontOrderLines.AsNoTracking()
                .Where(l => orderIds.Contains(l.StorefrontOrderId))
                .Select(l => new { l.StorefrontOrderId, l.ProductId, l.ProductName, l.Qty, l.LineTotal })
                .ToListAsync(ct);

        // Top ten ranks by line value, not quantity, and only counts lines of orders not
        // cancelled. The name shown is the first line's name, so a product renamed between orders
        // keeps one of its names. The last figure is how many distinct orders carried the product.
        var products = lines.Where(l => live.Contains(l.StorefrontOrderId))
            .GroupBy(l => l.ProductId)
            .Select(g => new OnlineStoreProductRow(g.Key, g.First().ProductName, g.Sum(x => x.Qty),
                g.Sum(x => x.LineTotal), g.Select(x => x.StorefrontOrderId).Distinct().Count()))
            .OrderByDescending(r => r.Value)
            .Take(10)
            .ToList();

        var total = orders.Count;
        var confirmed = orders.Count(o => o.Status == StorefrontOrderStatus.Confirmed);
        var cancelled = orders.Count(o => o.Status == StorefrontOrderStatus.Cancelled);
        var revenue = orders.Where(o => o.Status != StorefrontOrderStatus.Cancelled).Sum(o => o.Total);

        // Clientes que volvieron a comprar: mismo cliente (PartyId) con más de un pedido.
        var partyCounts = orders
            .GroupBy(o => o.PartyId).Select(g => g.Count()).ToList();

        // The status breakdown sums totals of every order, cancelled ones included, unlike the
        // daily figure.
        var statuses = orders.GroupBy(o => o.Status)
            .Select(g => new OnlineStoreStatusRow((int)g.Key, g.Count(), g.Sum(x => x.Total)))
            .OrderBy(r => r.Status).ToList();
        var days = orders.GroupBy(o => o.Date)
            .Select(g => new OnlineStoreDayRow(g.Key, g.Count(), g.Where(x => x.Status != StorefrontOrderStatus.Cancelled).Sum(x => x.Total)))
            .OrderBy(r => r.Date).ToList();

        // Pending count is whatever is neither confirmed nor cancelled. Average ticket divides
        // in-force revenue by in-force orders, e.g. 1000 over 4 live orders gives 250. Both rates
        // use all orders as the base, e.g. 3 confirmed of 8 gives 37.5; an empty range gives 0
        // instead of dividing by zero.
        return new OnlineStoreReport(from, to, total, confirmed, cancelled, total - confirmed - cancelled,
            revenue, billed,
            total - cancelled == 0 ? 0m : Math.Round(revenue / (total - cancelled), 2),
            total == 0 ? 0m : Math.Round((decimal)confirmed * 100m / total, 2),
            total == 0 ? 0m : Math.Round((decimal)cancelled * 100m / total, 2),
            partyCounts.Count, partyCounts.Count(c => c > 1), statuses, products, days);
    }
}
