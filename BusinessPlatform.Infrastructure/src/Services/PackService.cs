/*
 * Reads and expires customers' prepaid packs. The two listing methods query packs and pass them to
 * ToDtosAsync, which batches the cover-product names and invoice numbers for the DTOs.
 * ExpireDueAsync sweeps due packs and runs ExpireOneAsync once per pack in its own transaction.
 * ExpireOneAsync locks the pack, posts any unreleased value from the prepaid-pack liability to
 * sales income, and marks the pack Expired.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Packs;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Packs;
using BusinessPlatform.Domain.Sales;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class PackService : IPackService
{
    private readonly AppDbContext _db;
    private readonly IJournalService _journal;
    private readonly ILogger<PackService> _log;

    public PackService(AppDbContext db, IJournalService journal, ILogger<PackService>? log = null)
    {
        _db = db;
        _journal = journal;
        // Without a logger, the null logger is used so that the warning in the expiry sweep needs
        // no null check.
        _log = log ?? NullLogger<PackService>.Instance;
    }

    public async Task<IReadOnlyList<CustomerPackDto>> ForCustomerAsync(Guid partyId, bool openOnly, CancellationToken ct)
    {
        var query = _db.CustomerPacks.AsNoTracking().Where(p => p.PartyId == partyId);
        if (openOnly) query = query.Where(p => p.Status == PackStatus.Active);

        // Newest sale first, with Id as the tie-break so the order is stable, capped at 200 rows.
        var rows = await query.OrderByDescending(p => p.SoldOn).ThenByDescending(p => p.Id).Take(200).ToListAsync(ct);
        return await ToDtosAsync(rows, ct);
    }

    public async Task<IReadOnlyList<CustomerPackDto>> RedeemableAsync(Guid partyId, Guid productId, CancellationToken ct)
    {
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // A line that is not itself a service cannot redeem a pack, so the picker is empty.
        if (!await _db.Products.AsNoTracking().AnyAsync(p => p.Id == productId && p.IsService && !p.IsPack, ct))
            return Array.Empty<CustomerPackDto>();

        // A pack qualifies only if it is active, has a session left, has not reached its expiry
        // date and covers this product or any product. A pack that expires today is already
        // excluded. Since false sorts before true, dated packs come first, soonest expiry then
        // oldest sale, and packs with no expiry come last.
        var rows = await _db.CustomerPacks.AsNoTracking()
            .Where(p => p.PartyId == partyId && p.Status == PackStatus.Active && p.SessionsUsed < p.SessionsTotal
                        && (p.ExpiresOn == null || p.ExpiresOn > today) && (p.CoversProductId == null || p.CoversProductId == productId))
            .OrderBy(p => p.ExpiresOn == null).ThenBy(p => p.ExpiresOn).ThenBy(p => p.SoldOn).ThenBy(p => p.Id)
            .Take(20).ToListAsync(ct);
        return await ToDtosAsync(rows, ct);
    }

    private async Task<IReadOnlyList<CustomerPackDto>> ToDtosAsync(List<CustomerPack> rows, CancellationToken ct)
    {
        // Returns early so no lookup queries run for an empty list.
        if (rows.Count == 0) return Array.Empty<CustomerPackDto>();
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var coverIds = rows.Where(r => r.CoversProductId != null).Select(r => r.CoversProductId!.Value).Distinct().ToList();
        // Names are fetched only for packs tied to one product. A missing product or invoice maps
        // to null through GetValueOrDefault.
        var covers = coverIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.Products.AsNoTracking().Where(p => coverIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var invIds = rows.Select(r => r.SalesInvoiceId).Distinct().ToList();
        var numbers = await _db.SalesInvoices.AsNoTracking().Where(i => invIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.Number, ct);

        // Value left is reported only for active packs and is 0 otherwise. Days to expiry is the
        // difference in day numbers: a pack expiring three days from today gives 3, and one that
        // expired yesterday gives -1.
        return rows.Select(r => new CustomerPackDto(r.Id, r.PartyId, r.Name, r.PackProductId, r.CoversProductId,
            r.CoversProductId is { } cp ? covers.GetValueOrDefault(cp) : null,
            r.SessionsTotal, r.SessionsUsed, r.SessionsLeft,
            r.ValueTotal, r.ValueReleased, r.Status == PackStatus.Active ? r.ValueLeft : 0m, r.ValueExpired,
            r.SoldOn, r.ExpiresOn, r.Status, r.SalesInvoiceId, numbers.GetValueOrDefault(r.SalesInvoiceId),
            r.ExpiresOn is { } e ? e.DayNumber - today.DayNumber : null)).ToList();
    }

    public async Task<PackExpiryResult> ExpireDueAsync(CancellationToken ct)
    {
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;

        // Each pack is expired in its own short transaction and stops being due once expired, so re-reading from the top is the pagination.
        // Ids that could not be expired are remembered so they are not picked up again in this sweep.
        var expired = 0;
        var released = 0m;
        var failed = new HashSet<Guid>();
        // The 200-page cap bounds a sweep at 200 times PageSize packs, which is 100,000 at the
        // default size.
        for (var page = 0; page < 200; page++)
        {
            var ids = await _db.CustomerPacks.AsNoTracking()
                .Where(p => p.Status == PackStatus.Active && p.ExpiresOn != null && p.ExpiresOn <= today && !failed.Contains(p.Id))
                .OrderBy(p => p.ExpiresOn).ThenBy(p => p.Id).Select(p => p.Id).Take(PageSize).ToListAsync(ct);
            if (ids.Count == 0) break;

            foreach (var id in ids)
            {
                var result = await UnitOfWork.InTransactionAsync(_db, token => ExpireOneAsync(id, today, token), ct);
                // Clearing the tracker after each pack keeps entities from a finished or failed
                // transaction out of the next one.
                _db.ChangeTracker.Clear();
                if (result.IsFailure)
                {
                    failed.Add(id);
                    _log.LogWarning("Pack {PackId} could not be expired: {Reason}", id, result.Error.Message);
                    continue;
                }
                expired++;
                released += result.Value;
            }
        }

        return new PackExpiryResult(expired, released);
    }

    private async Task<Result<decimal>> ExpireOneAsync(Guid packId, DateOnly today, CancellationToken ct)
    {
        // The pack is re-read and re-checked after the lock, so a pack that changed since the list
        // was read is refused rather than expired twice.
        await UnitOfWork.LockDocumentAsync(_db, "customer-pack", packId, ct);
        var pack = await _db.CustomerPacks.FirstOrDefaultAsync(p => p.Id == packId, ct);
        if (pack is null || pack.Status != PackStatus.Active || pack.ExpiresOn is not { } on || on > today)
            return Result.Failure<decimal>(Error.Conflict("Nothing to expire."));

        // Unreleased value is rounded to cents: a total of 100 with 66.666 released leaves 33.334,
        // which rounds to 33.33.
        var left = decimal.Round(pack.ValueTotal - pack.ValueReleased, 2, MidpointRounding.AwayFromZero);
        // Anything up to half a cent counts as nothing left, so no journal entry is posted for it.
        if (left > 0.005m)
        {
            var liability = await _journal.EnsureControlAccountAsync(ControlAccountType.PrepaidPacks, "2160", "Prepaid Packs (unearned)", AccountType.Liability, NormalBalance.Credit, ct);
            var income = await _journal.ResolveControlAccountAsync(ControlAccountType.Sales, ct);
            // The posting date is taken from the books lock, so the entry does not land in a locked period; the amount is unchanged.
            var postOn = await BooksLock.ReversalDateAsync(_db, pack.BusinessId, on, today, ct);
            // The entry debits the customer's prepaid-pack liability and credits sales income by
            // the same amount.
            var posted = await _journal.PostAsync(postOn, JournalSource.Manual, AllocationTargetType.PackExpiry, pack.Id,
                $"Pack expired: {pack.Name} (expired {on:dd MMM yyyy})",
                new[]
                {
                    new JournalLineInput(liability, left, 0m, pack.PartyId, "Unused pack sessions expired"),
                    new JournalLineInput(income, 0m, left, null, "Expired pack income")
                }, ct);
            // Returning here skips the status change and the save, so the pack stays Active.
            if (posted.IsFailure) return Result.Failure<decimal>(posted.Error);
        }

        pack.ValueExpired = left > 0.005m ? left : 0m;
        pack.Status = PackStatus.Expired;
        await _db.SaveChangesAsync(ct);
        return Result.Success(pack.ValueExpired);
    }

    /// <summary>The page size of the expiry sweep.</summary>
    public static int PageSize = 500;
}
