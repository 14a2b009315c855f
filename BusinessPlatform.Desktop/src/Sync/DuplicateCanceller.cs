using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Cancels, on this computer, the copy of a document typed twice: a sales invoice or a purchase,
/// through the same cancel the shop's own screens use, under the shop it belongs to.
/// </summary>
public sealed class DuplicateCanceller(ISalesService sales, IPurchaseService purchases, AppDbContext db)
{
    public async Task<CancelAnswer> CancelAsync(Guid businessId, string table, Guid id, string reason, CancellationToken ct)
    {
        using var tenant = TenantOverride.Begin(businessId);
        Result result;
        if (table == TableOf<SalesInvoice>())
            result = await sales.CancelAsync(id, new CancelDocument(reason), ct);
        else if (table == TableOf<Purchase>())
            result = await purchases.CancelAsync(id, new CancelDocument(reason), ct);
        else
            return new CancelAnswer(false, Error: "Only sales and purchases can be cancelled here.");

        if (result.IsSuccess) return new CancelAnswer(true);
        return new CancelAnswer(false, result.Error.Kind == ErrorKind.NotFound, result.Error.Message);
    }

    private string? TableOf<TEntity>() => db.Model.FindEntityType(typeof(TEntity))?.GetTableName();
}
