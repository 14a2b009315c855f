using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The per-document sales feed the incentive plans measure against: invoices, returns and
/// rolled-back returns of the given sellers, loaded once and summed per seller and period.
/// </summary>
internal sealed class SellerSales
{
    private readonly List<Doc> _docs;

    private SellerSales(List<Doc> docs)
    {
        _docs = docs;
    }

    public static async Task<SellerSales> LoadAsync(
        BusinessPlatform.Infrastructure.Persistence.AppDbContext db,
        IReadOnlyCollection<Guid> employeeIds,
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // With no sellers the queries are skipped and every For call returns zero sales and zero
        // invoices.
        if (employeeIds.Count == 0)
        {
            return new SellerSales(new List<Doc>());
        }

        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.SalesPersonId != null
                     && employeeIds.Contains(i.SalesPersonId!.Value)
                     && i.Date >= from && i.Date <= to
                     && i.Status != DocumentStatus.Cancelled)
            .Select(i => new
            {
                Id = i.SalesPersonId!.Value,
                i.Date,
                GrandTotal = i.GrandTotal - i.ConsignmentTotal,
                i.TaxTotal,
                i.ReimbursableTotal,
            })
            .ToListAsync(ct);

        var returns = await db.SalesReturns.AsNoTracking()
            .Where(r => r.SalesPersonId != null
                     && employeeIds.Contains(r.SalesPersonId!.Value)
                     && r.Date >= from && r.Date <= to)
            .Select(r => new
            {
                Id = r.SalesPersonId!.Value,
                r.Date,
                r.GrandTotal,
                r.GoodsTotal,
                r.TaxTotal,
            })
            .ToListAsync(ct);

        // A return rolled back within the period adds its amount back, dated the day it was
        // rolled back.
        var cancelledReturns = await (
                from c in ReturnEvents.CancelledIn(db, @from, to)
                join r in db.SalesReturns.AsNoTracking() on c.ReturnId equals r.Id
                where r.SalesPersonId != null
                   && employeeIds.Contains(r.SalesPersonId!.Value)
                select new
                {
                    Id = r.SalesPersonId!.Value,
                    Date = c.On,
                    // The amounts of the return itself, not what it is worth at the date
                    // the return was rolled back.
                    r.GrandTotal,
                    r.GoodsTotal,
                    r.TaxTotal,
                })
            .ToListAsync(ct);

        // The capacity leaves out the rolled-back returns, so the list may grow once more when
        // those are added.
        var docs = new List<Doc>(invoices.Count + returns.Count);
        // Invoice amounts are added as positive and are the only docs counted as invoices; the
        // consignment share was already taken out of GrandTotal in the query.
        docs.AddRange(invoices.Select(i => new Doc(i.Id, i.Date, SalesCommission.InvoiceSales(i.GrandTotal, i.TaxTotal, i.ReimbursableTotal), true)));
        // Returns are stored negated so a seller's sum nets them against invoices; they never
        // raise the invoice count.
        docs.AddRange(returns.Select(r => new Doc(r.Id, r.Date, -SalesCommission.ReturnSales(r.GrandTotal, r.GoodsTotal, r.TaxTotal), false)));
        // The same return amount goes back in with a positive sign, dated the day of the rollback,
        // so a return and its rollback in one window cancel to zero.
        docs.AddRange(cancelledReturns.Select(r => new Doc(r.Id, r.Date, SalesCommission.ReturnSales(r.GrandTotal, r.GoodsTotal, r.TaxTotal), false)));
        return new SellerSales(docs);
    }

    /// <summary>Sales and invoice count falling between the two dates, inclusive.</summary>
    public (decimal Sales, int Invoices) For(Guid employeeId, DateOnly start, DateOnly end)
    {
        var sales = 0m;
        var invoices = 0;

        // This is a linear scan of every loaded doc on each call, so the cost grows with sellers
        // times calls.
        foreach (var d in _docs)
        {
            // Both bounds are inclusive. A start later than end matches nothing, and an employee
            // that wasn't loaded gets (0, 0).
            if (d.EmployeeId != employeeId || d.Date < start || d.Date > end)
            {
                continue;
            }

            sales += d.Amount;
            if (d.IsInvoice)
            {
                invoices++;
            }
        }

        return (sales, invoices);
    }

    private sealed record Doc(Guid EmployeeId, DateOnly Date, decimal Amount, bool IsInvoice);
}
