namespace BusinessPlatform.Infrastructure.Services;

using global::BusinessPlatform.Domain.Storage;
using Microsoft.EntityFrameworkCore;
using Persistence;
using BusinessPlatform.Domain.Enums;

/// <summary>
/// Storage-state guards for sales invoices, queried across aggregates
/// through the storage releases.
/// </summary>
internal static class StorageRules
{
    /// <summary>
    /// True if the invoice sits in storage and hasn't been released (for any
    /// reason) — an invoice in that state can't be edited or deleted.
    /// </summary>
    public static Task<bool> HasLiveReleaseAsync(
        AppDbContext db, Guid invoiceId, CancellationToken ct)
        => db.StorageReleases.AsNoTracking()
            .AnyAsync(r => r.SalesInvoiceId == invoiceId
                        && r.Status != DocumentStatus.Cancelled, ct);
}
