using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The single copy of the van-seller customer gate. One copy means a change to the
/// isolation rule lands in every caller at once instead of being remembered twice.
/// </summary>
internal static class VanScope
{
    public static IQueryable<Party> Parties(IQueryable<Party> q, AppDbContext db, VanSeller van)
    {
        // A sale always needs A party, so this excludes only the picker's noise; the
        // walk-in stays visible so the fallback selection exists.
        q = q.Where(p => p.Kind != PartyKind.Vendor);

        // Sellers allowed to see every customer only get the supplier filter.
        if (van.SeesAllCustomers) return q;

        var userId = van.UserId;

        // Besides the walk-in and the seller's own cards, only parties already invoiced
        // from this van's warehouse are shown. A walk-in is always visible: it is the
        // fallback, and hiding it would leave an unloaded van with nothing to choose.
        var vanWh = van.WarehouseId ?? Guid.Empty;
        // The whole predicate is translated to one SQL query with an EXISTS subquery; no invoices
        // are loaded into memory.
        return q.Where(p => p.IsSystemWalkIn
            || p.CreatedByUserId == userId  // covers cards the seller created
            || db.SalesInvoices.Any(i =>
                i.PartyId == p.Id && i.WarehouseId == vanWh));
    }

    /// <summary>
    /// The id-level form of the gate, for verbs that act on one party rather than filter a
    /// list, so a point read cannot reach a party the seller may not see.
    /// </summary>
    public static Task<bool> CanSeePartyAsync(
        AppDbContext db, VanSeller van, Guid partyId, CancellationToken ct) =>
        Parties(db.Parties.Where(p => p.Id == partyId), db, van).AnyAsync(ct);
}
