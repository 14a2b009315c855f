using System.Linq.Expressions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The shared rule for when a sale is earned: a live (neither draft nor cancelled) invoice counts
/// on the day it was delivered, and an undelivered one on its own date. The dashboard and the
/// reports read sales through it so their totals agree.
/// </summary>
internal static class SalesEarned
{
    /// <summary>Invoices earned from <paramref name="from"/> to <paramref name="to"/>, both days
    /// included.</summary>
    public static Expression<Func<SalesInvoice, bool>> Between(DateOnly from, DateOnly to) =>
        i => i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled
             && (i.DeliveredOn ?? i.Date) >= from && (i.DeliveredOn ?? i.Date) <= to;
}
