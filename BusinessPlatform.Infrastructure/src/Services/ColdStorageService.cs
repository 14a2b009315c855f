using System.Globalization;
using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Storage;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Cold storage for potatoes (যুক্তি / আলুর হিমাগার).</summary>
///
/// <para>A lot is one delivery of bags from one farmer for one season. Bags go out over
/// time; each outing is billed to the farmer on a real sales invoice at the per-bag rate
/// (bags x rate), charged once, on the date the bags are taken away. Nothing else moves —
/// there are no warehouses/locations and no stock ledger.</para>
///
/// <para>Money lent to a farmer against lot bags goes through the standard dadon engine
/// (<see cref="IConsignmentService.RecordAdvanceAsync"/>): it stays the farmer's ledger
/// balance until a bag-out rent bill is adjusted against it, which is how a farmer clears
/// rent with the money instead of paying cash.</para>
public sealed partial class ColdStorageService : IStorageService
{
    private const string RentSku = "STORAGE-RENT";
    private static readonly Error Off = Error.Validation("Turn on cold storage in Settings first. | সেটিংসে হিমাগার চালু করুন।");

    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ISettingsService _settings;
    private readonly ISalesService _sales;
    private readonly IConsignmentService _consignment;
    private readonly IBranchAccess _branch;

    public ColdStorageService(AppDbContext db, INumberingService numbering, ISettingsService settings,
        ISalesService sales, IConsignmentService consignment, IBranchAccess branch)
    {
        _db = db;
        _numbering = numbering;
        _settings = settings;
        _sales = sales;
        _consignment = consignment;
        _branch = branch;
    }

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros: 1250.5 prints as ৳1,250.5, 1250 as
    /// ৳1,250.
    /// </summary>
    private static string Tk(decimal amount) => $"৳{amount:#,##0.##}";

    private static decimal Poisha(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rent is rounded to two decimals with halves away from zero, e.g. 3 bags at 33.335 gives
    /// 100.005, stored as 100.01.
    /// </summary>
    internal static decimal RentFor(int bags, decimal ratePerBag) => Poisha(bags * ratePerBag);

    // ------------------------------------------------------------ queries

    public async Task<PagedResult<StorageLotListItem>> ListAsync(
        PageRequest page, StorageLotStatus? status, Guid? partyId, string? season, CancellationToken ct)
    {
        var branch = await _branch.GetAsync(ct);

        var q = _db.StorageLots.AsNoTracking().Where(l => branch.FilterBranchId == null || l.BranchId == branch.FilterBranchId);
        if (status != null) q = q.Where(l => l.Status == status);
        if (partyId != null) q = q.Where(l => l.PartyId == partyId);
        if (!string.IsNullOrWhiteSpace(season)) q = q.Where(l => l.Season == season.Trim());
        if (page.From != null) q = q.Where(l => l.ReceivedOn >= page.From);
        if (page.To != null) q = q.Where(l => l.ReceivedOn <= page.To);
        // Each search pattern must match on its own, so several terms narrow the list; a term can
        // hit the lot number, commodity, chamber, or the farmer's name or phone. Backslash is the
        // escape character for the patterns.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                q = q.Where(l => EF.Functions.ILike(l.Number, pat, "\\")
                    || EF.Functions.ILike(l.Commodity, pat, "\\")
                    || (l.Chamber != null && EF.Functions.ILike(l.Chamber, pat, "\\"))
                    || _db.Parties.Any(x => x.Id == l.PartyId && (EF.Functions.ILike(x.Name, pat, "\\")
                        || (x.Phone != null && EF.Functions.ILike(x.Phone, pat, "\\")))));

        var total = await q.CountAsync(ct);
        var lots = await (SortMap.For<StorageLot>(q)
            .Add("date", l => l.ReceivedOn)
            .Add("number", l => l.Number)
            .Add("bags", l => l.BagsIn - l.BagsOut)
            .Add("season", l => l.Season)
            .Apply(q, page.Sort)?.ThenByDescending(l => l.Number) ?? q.OrderByDescending(l => l.ReceivedOn).ThenByDescending(l => l.Number))
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        return new PagedResult<StorageLotListItem>(await ToListItemsAsync(lots, ct), total, page.NormalizedPage, page.NormalizedSize);
    }

    private async Task<List<StorageLotListItem>> ToListItemsAsync(List<StorageLot> lots, CancellationToken ct)
    {
        // Both sums below run over the lots on this page only, and a lot with no releases or
        // advances gets zero from GetValueOrDefault.
        var ids = lots.Select(l => l.Id).ToList();

        // Rent billed per lot: non-cancelled releases.
        var billed = await _db.StorageReleases.AsNoTracking()
            .Where(r => ids.Contains(r.StorageLotId) && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.StorageLotId)
            .Select(g => new { g.Key, Rent = g.Sum(r => r.Rent) })
            .ToDictionaryAsync(x => x.Key, x => x.Rent, ct);

        // Dadon against lot bags: live, net of what has been applied.
        var advances = await _db.ConsignmentAdvances.AsNoTracking()
            .Where(a => a.StorageLotId != null && ids.Contains(a.StorageLotId!.Value) && a.Status != DocumentStatus.Cancelled)
            .GroupBy(a => a.StorageLotId!.Value)
            .Select(g => new { g.Key, Open = g.Sum(a => a.Amount - a.AppliedAmount) })
            .ToDictionaryAsync(x => x.Key, x => x.Open, ct);

        // A lot whose party cannot be found gets an empty name rather than failing the list.
        var names = await PartyNamesAsync(lots.Select(l => l.PartyId), ct);
        return lots.Select(l => new StorageLotListItem(l.Id, l.Number, l.PartyId, names.GetValueOrDefault(l.PartyId, ""),
            l.Season, l.Commodity, l.ReceivedOn, l.BagsIn, l.BagsOut, l.BagsIn - l.BagsOut, l.RatePerBag,
            billed.GetValueOrDefault(l.Id), advances.GetValueOrDefault(l.Id),
            l.Status, l.Chamber, l.Floor, l.Rack)).ToList();
    }

    /// <summary>Names for a set of party ids.</summary>
    private async Task<Dictionary<Guid, string>> PartyNamesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var set = ids.Distinct().ToList();
        return await _db.Parties.AsNoTracking()
            .Where(p => set.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }

    public async Task<Result<StorageLotDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var lot = await _db.StorageLots.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Error.NotFound("Lot not found.");
        var g = await _branch.GuardDocumentAsync(lot.BranchId, ct);
        if (g is not null) return g.Value;
        return Result.Success(await ToDtoAsync(lot, ct));
    }

    private async Task<StorageLotDto> ToDtoAsync(StorageLot lot, CancellationToken ct)
    {
        var party = await _db.Parties.AsNoTracking()
            .Where(p => p.Id == lot.PartyId)
            .Select(p => new { p.Name, p.Phone })
            .FirstOrDefaultAsync(ct);

        // Each bag-out, with its rent bill, paid amount, and whether those bags went out
        // while advance was still open.
        var releaseRows = await (
            from r in _db.StorageReleases.AsNoTracking()
            join i in _db.SalesInvoices.AsNoTracking() on r.SalesInvoiceId equals i.Id
            where r.StorageLotId == lot.Id
            orderby r.Date, r.CreatedAtUtc
            select new
            {
                r,
                Number = i.Number,
                GrandTotal = i.GrandTotal,
                PaidAmount = i.PaidAmount,
                RewardRedeemed = i.RewardRedeemed,
                ReturnSettled = i.ReturnSettled
            }).ToListAsync(ct);
        var releases = releaseRows.Select(x => new StorageReleaseDto(
            x.r.Id, x.r.Date, x.r.Bags, x.r.RatePerBag, x.r.Rent, x.r.SalesInvoiceId ?? Guid.Empty, x.Number,
            x.GrandTotal, x.GrandTotal - x.PaidAmount - x.RewardRedeemed - x.ReturnSettled, x.r.Status, x.r.ReleasedWithAdvanceOpen)).ToList();

        // Dadon against this lot.
        var advances = await (
            from a in _db.ConsignmentAdvances.AsNoTracking()
            join p in _db.Payments.AsNoTracking() on a.PaymentId equals p.Id
            where a.StorageLotId == lot.Id
            orderby a.Date, a.CreatedAtUtc
            select new StorageAdvanceDto(
                a.Id, p.Number, a.Date, a.Amount, a.AppliedAmount, a.Amount - a.AppliedAmount, a.Status)).ToListAsync(ct);

        // Bags still in the store; the list view computes the same balance as BagsIn minus
        // BagsOut.
        var scheme = lot.BagsIn - lot.BagsOut;
        var rentBilled = releases.Where(r => r.Status != DocumentStatus.Cancelled).Sum(r => r.Rent);
        // Rent already billed plus the bags still inside at the current rate, so the remaining
        // figure is what the bags still inside would bill if all went out now.
        var rentTotal = rentBilled + RentFor(scheme, lot.RatePerBag);
        var advanceOutstanding = advances.Where(a => a.Status != DocumentStatus.Cancelled).Sum(a => a.Outstanding);

        return new StorageLotDto(lot.Id, lot.Number, lot.PartyId, party?.Name ?? "", party?.Phone,
            lot.Season, lot.Commodity, lot.ReceivedOn, lot.BagsIn, lot.BagsOut, scheme, lot.RatePerBag,
            lot.Chamber, lot.Floor, lot.Rack, lot.Note, lot.Status, rentBilled, rentTotal,
            lot.Status == StorageLotStatus.Cancelled ? 0 : rentTotal - rentBilled,
            advanceOutstanding, releases, advances);
    }

    // ------------------------------------------------------------ receive

    public Task<Result<StorageLotDto>> ReceiveAsync(ReceiveStorageLot input, CancellationToken ct)
        => UnitOfWork.InTransactionWithRaceRetryAsync(_db, c => ReceiveCoreAsync(input, c), ct, 3);

    /// <summary>A farmer's delivery comes in as a numbered lot at the lot's rate (the setting's
    /// rate when none is given) and in the current season unless one is named.</summary>
    private async Task<Result<StorageLotDto>> ReceiveCoreAsync(ReceiveStorageLot input, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(ct);
        if (!(settings.EnableColdStorage ?? false))
            return Off;
        if (input.Bags <= 0)
            return Error.Validation("Enter how many bags came in. | কত বস্তা এসেছে লিখুন।");
        var rate = input.RatePerBag ?? settings.ColdStorageRatePerBag ?? 0m;
        if (rate < 0)
            return Error.Validation("The rent per bag can't be negative. | বস্তা প্রতি ভাড়া ঋণাত্মক হতে পারে না।");

        // A retried delivery returns the lot it already made.
        if (input.ClientRef is { } clientRef)
        {
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var already = await _db.StorageLots.AsNoTracking().Where(l => l.ClientRef == clientRef)
                .Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
            if (already != null) return await GetAsync(already.Value, ct);
        }

        if (!await _db.Parties.AsNoTracking().AnyAsync(p => p.Id == input.PartyId, ct))
            return Error.NotFound("Farmer not found.");
        if (await BooksLock.CheckAsync(_db, _db.CurrentBusinessId, input.Date, ct) is { } locked)
            return locked;

        var branch = await _branch.GetAsync(ct);
        var lot = new StorageLot
        {
            BranchId = branch.FilterBranchId ?? await _branch.DefaultBranchIdAsync(ct),
            Number = await _numbering.NextAsync("SLOT", input.Date, ct),
            PartyId = input.PartyId,
            Season = Clean(input.Season, 30) ?? Clean(settings.ColdStorageSeason, 30) ?? SeasonOf(input.Date),
            Commodity = Clean(input.Commodity, 120),
            ReceivedOn = input.Date,
            BagsIn = input.Bags,
            RatePerBag = Poisha(rate),
            Chamber = Clean(input.Chamber, 40),
            Floor = Clean(input.Floor, 40),
            Rack = Clean(input.Rack, 40),
            Note = Clean(input.Note, 500),
            ClientRef = input.ClientRef
        };
        _db.StorageLots.Add(lot);
        await _db.SaveChangesAsync(ct);
        return Result.Success(await ToDtoAsync(lot, ct));
    }

    // ------------------------------------------------------------ cancel

    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, c => CancelCoreAsync(id, input, c), ct);

    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "storage-lot", id, ct);
        var lot = await _db.StorageLots.FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Result.Failure(Error.NotFound("Lot not found."));
        var bg = await _branch.GuardDocumentAsync(lot.BranchId, ct);
        if (bg != null) return Result.Failure(bg.Value);
        if (lot.Status == StorageLotStatus.Cancelled) return Result.Failure(Error.Conflict("This lot is already cancelled."));

        // The rent against bags that went out must be reversed first — cancelling those
        // bills is what puts the bags back.
        if (await _db.StorageReleases.AnyAsync(r => r.StorageLotId == id && r.Status != DocumentStatus.Cancelled, ct))
            return Result.Failure(Error.Conflict("Bags were already released from this lot. Cancel those rent bills first."));

        // Cancelling a lot would strand the dadon paid against it with no hook left.
        if (await _db.ConsignmentAdvances.AnyAsync(a => a.StorageLotId == id && a.Status != DocumentStatus.Cancelled, ct))
            return Result.Failure(Error.Conflict("Money was lent against this lot (dadon). Cancel the dadon first."));

        lot.Status = StorageLotStatus.Cancelled;
        // A blank reason is dropped, so the note reads just "Cancelled"; an existing note keeps
        // its text with the marker added after a separator.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        lot.Note = string.IsNullOrWhiteSpace(lot.Note)
            ? "Cancelled" + (reason == null ? "" : ": " + reason)
            : lot.Note + " · Cancelled" + (reason == null ? "" : ": " + reason);

        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This lot was changed by someone else while it was being cancelled. Reload it and try again.", ct);
    }

    // ------------------------------------------------------------ release (bags out → rent bill)

    public async Task<Result<StorageReleasePreview>> PreviewReleaseAsync(Guid id, int bags, CancellationToken ct)
    {
        var lot = await _db.StorageLots.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Error.NotFound("Lot not found.");
        var g = await _branch.GuardDocumentAsync(lot.BranchId, ct);
        if (g != null) return g.Value;

        var settings = await _settings.GetAsync(ct);
        var open = await AdvanceOpenAsync(id, ct);
        // The preview clamps instead of rejecting, so asking for more bags than are left, or a
        // negative count, shows the largest or smallest valid release; ReleaseCoreAsync itself
        // refuses such counts.
        var n = Math.Clamp(bags, 0, lot.BagsIn - lot.BagsOut);
        // A missing rent-before-release setting is reported as off, matching the check in
        // ReleaseCoreAsync, which only enforces it when the setting is true.
        return Result.Success(new StorageReleasePreview(n, lot.RatePerBag, RentFor(n, lot.RatePerBag),
            lot.BagsIn - lot.BagsOut - n, open, settings.ColdStorageRentBeforeRelease ?? false));
    }

    /// <summary>Money lent against this lot and not yet used on a bill.</summary>
    private async Task<decimal> AdvanceOpenAsync(Guid lotId, CancellationToken ct)
        => await _db.ConsignmentAdvances.AsNoTracking()
            .Where(a => a.StorageLotId == lotId && a.Status != DocumentStatus.Cancelled)
            .SumAsync(a => (decimal?)(a.Amount - a.AppliedAmount), ct) ?? 0m;

    public Task<Result<StorageLotDto>> ReleaseAsync(Guid id, ReleaseStorageBags input, CancellationToken ct)
        => UnitOfWork.InTransactionWithRaceRetryAsync(_db, c => ReleaseCoreAsync(id, input, c), ct, 3);

    private async Task<Result<StorageLotDto>> ReleaseCoreAsync(Guid id, ReleaseStorageBags input, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(ct);

        // The tenant master toggle runs through the whole module: off means off — nothing
        // releases and nothing bills.
        if (!(settings.EnableColdStorage ?? false))
            return Off;
        if (input.Bags <= 0)
            return Error.Validation("Enter how many bags are going out. | কত বস্তা খালাস হচ্ছে লিখুন।");

        // Retry the same bag-out behind a transaction barrier before locking the lot.
        if (input.ClientRef is { } clientRef)
        {
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var already = await _db.StorageReleases.AsNoTracking().Where(r => r.ClientRef == clientRef).Select(r => (Guid?)r.StorageLotId).FirstOrDefaultAsync(ct);
            if (already != null) return await GetAsync(already.Value, ct);
        }

        // Lock the farmer's ledger before the money and invoice reads: a concurrent dadon,
        // receipt, return or invoice must not move the balance we charge the rent bill on.
        var partyId = await _db.StorageLots.AsNoTracking().Where(l => l.Id == id)
            .Select(l => (Guid?)l.PartyId).FirstOrDefaultAsync(ct);
        if (partyId is not Guid p)
            return Error.NotFound("Lot not found.");
        await UnitOfWork.LockDocumentAsync(_db, "party", p, ct);

        await UnitOfWork.LockDocumentAsync(_db, "storage-lot", id, ct);
        // FirstAsync is used because the party lookup above has already shown the lot exists, and
        // the lot lock keeps it from changing underneath.
        var lot = await _db.StorageLots.FirstAsync(l => l.Id == id, ct);
        var bg = await _branch.GuardDocumentAsync(lot.BranchId, ct);
        if (bg != null) return bg.Value;
        if (lot.Status == StorageLotStatus.Cancelled)
            return Error.Conflict("This lot is cancelled.");

        var remaining = lot.BagsIn - lot.BagsOut;
        if (input.Bags > remaining)
            return new Error(ErrorKind.Validation,
                remaining <= 0
                    ? $"Every bag of {lot.Number} has already been released. | লট {lot.Number} এর সব বস্তা খালাস হয়ে গেছে।"
                    : $"Only {remaining} bags are left in {lot.Number}. | লট {lot.Number} এ মাত্র {remaining} বস্তা আছে।",
                new Dictionary<string, object?> { ["code"] = "storage.over_balance", ["balance"] = remaining });

        // A release dated on the receipt day is allowed; only an earlier date is refused.
        if (input.Date < lot.ReceivedOn)
            return Error.Validation($"Bags can't go out before they came in ({lot.ReceivedOn:yyyy-MM-dd}). | বস্তা আসার আগে খালাস হতে পারে না।");

        // Books locked for this date reject the release before any bill or product is created.
        if (await BooksLock.CheckAsync(_db, _db.CurrentBusinessId, input.Date, ct) is { } locked)
            return locked;

        // Bags going out while dadon on this lot is still open need an explicit override.
        var open = await AdvanceOpenAsync(id, ct);
        var overridden = false;
        // The 0.005 threshold treats anything under half a poisha as zero, so rounding dust left
        // on an advance after adjustment does not block the release or force an override.
        if (open > 0.005m)
        {
            if (!input.ReleaseAnyway)
                return new Error(ErrorKind.Validation,
                    $"The farmer still owes {Tk(open)} dadon on this lot. | অগ্রিম বাকি {Tk(open)}।",
                    new Dictionary<string, object?> { ["code"] = "storage.advance_open", ["advance"] = open });
            overridden = true;
        }

        // Rent uses the lot's own rate, so a rate change on the lot affects only later releases;
        // each release row keeps the rate and rent it was billed at.
        var rent = RentFor(input.Bags, lot.RatePerBag);

        // A real sales bill: the rent product on a counter sale, bags x rate. The bill is
        // the farmer's ledger entry; the bags are only deducted once the bill is saved.
        var product = await EnsureRentProductAsync(ct);
        if (product.IsFailure) return product.Error;

        var note = $"Storage rent {lot.Number} ({lot.Season}): {input.Bags} bags x {Tk(lot.RatePerBag)}"
                   + (string.IsNullOrWhiteSpace(input.Note) ? "" : " · " + input.Note.Trim());
        var inv = await _sales.CreateAsync(new CreateSalesInvoice(
            lot.PartyId, null, input.Date, input.Payments is { Count: > 0 } ? SaleType.Cash : SaleType.Credit,
            [new SalesLineInput(product.Value.Id, null, product.Value.BaseUnitId, null, input.Bags, lot.RatePerBag)],
            input.Payments, Notes: note, ClientRef: input.ClientRef), ct);
        if (inv.IsFailure) return inv.Error;

        // Cold-storage guard ("ভাড়া না দিলে খালাসই নেই"): when the setting is on, the rent
        // bill's due has to clear before the bags go out.
        var due = inv.Value.GrandTotal - inv.Value.PaidAmount;
        // The sales invoice is already created at this point; returning here leaves the bags count
        // and the lot untouched, and the surrounding transaction is relied on to discard the bill.
        // Settlement by payments or adjusted dadon comes from the invoice itself, so the due
        // reflects whatever CreateAsync applied.
        if (settings.ColdStorageRentBeforeRelease == true && due > 0.005m)
            return new Error(ErrorKind.Validation,
                $"Rent {Tk(inv.Value.GrandTotal)} must be paid before the bags go out. | বস্তা খালাসের আগে ভাড়া {Tk(inv.Value.GrandTotal)} পরিশোধ করতে হবে।",
                new Dictionary<string, object?> { ["code"] = "storage.rent_first", ["due"] = due });

        // Bags are deducted only after the bill exists and has passed the rent-first guard, so a
        // failed bill never moves stock. A lot closes the moment its last bag leaves; closed lots
        // take no more releases or dadon.
        lot.BagsOut += input.Bags;
        if (lot.BagsOut >= lot.BagsIn) lot.Status = StorageLotStatus.Closed;

        _db.StorageReleases.Add(new StorageRelease
        {
            StorageLotId = lot.Id,
            PartyId = lot.PartyId,
            BranchId = lot.BranchId,
            Date = input.Date,
            Bags = input.Bags,
            RatePerBag = lot.RatePerBag,
            Rent = rent,
            SalesInvoiceId = inv.Value.Id,
            ReleasedWithAdvanceOpen = overridden,
            Note = Clean(input.Note, 500),
            ClientRef = input.ClientRef
        });

        var save = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This lot was changed by someone else while the bags were being released. Reload it and try again.", ct);
        if (save.IsFailure) return save.Error;
        return Result.Success(await ToDtoAsync(lot, ct));
    }

    /// <summary>The rent service product, created on first use. Unit: a "Bag" unit when
    /// there is one.</summary>
    private async Task<Result<Domain.Catalog.Product>> EnsureRentProductAsync(CancellationToken ct)
    {
        // Serialize first-time rent product creation per tenant. There is no unique SKU
        // index, and this exists precisely so duplicate service products do not accumulate.
        await UnitOfWork.LockDocumentAsync(_db, "storage-rent-product", _db.CurrentBusinessId, ct);

        var existing = await _db.Products.FirstOrDefaultAsync(p => p.Sku == RentSku && p.IsService, ct);
        if (existing is not null) return Result.Success(existing);

        var categoryId = await _db.Categories.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name == "Services" ? 0 : 1).ThenBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct);
        var unitId = await _db.Units.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.Name == "Bag" || u.Symbol == "bag" ? 0 : 1).ThenBy(u => u.Name)
            .Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
        if (categoryId is null || unitId is null)
            return Error.Validation("Add a product category and a unit (bag) first, then release again.");

        var product = new Domain.Catalog.Product
        {
            Name = "Storage rent",
            Sku = RentSku,
            Description = "Cold storage rent, billed per bag when bags are released.",
            CategoryId = categoryId.Value,
            BaseUnitId = unitId.Value,
            IsService = true,
            IsActive = true
        };
        _db.Products.Add(product);
        // Saved straight away so the invoice below can refer to the product; it is still inside
        // the release transaction.
        await _db.SaveChangesAsync(ct);
        return Result.Success(product);
    }

    // ------------------------------------------------------------ dadon against a lot

    public async Task<Result<StorageLotDto>> LendAsync(Guid id, LendAgainstLot input, CancellationToken ct)
    {
        var lot = await _db.StorageLots.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Error.NotFound("Lot not found.");
        var g = await _branch.GuardDocumentAsync(lot.BranchId, ct);
        if (g != null) return g.Value;

        // Money lent against a cancelled or fully-closed lot would sit on the ledger with
        // no bag-out left to bill it against — reject up front.
        if (lot.Status != StorageLotStatus.Open)
            return Error.Conflict(lot.Status == StorageLotStatus.Cancelled
                ? "This lot is cancelled, so no dadon can be lent against it. | লটটি বাতিল, এর বিপরীতে অগ্রিম দেওয়া যাবে না।"
                : "This lot is closed (every bag is out), so no dadon can be lent against it. | লটটি বন্ধ, এর বিপরীতে অগ্রিম দেওয়া যাবে না।");

        // Same engine the standalone dadon screen uses, tagged with the lot.
        var dto = await _consignment.RecordAdvanceAsync(new RecordAdvance(
            lot.PartyId, input.Date, input.Amount, input.FinancialAccountId, input.Note,
            input.ClientRef, lot.Id), ct);
        if (dto.IsFailure) return dto.Error;
        return await GetAsync(id, ct);
    }

    // ------------------------------------------------------------ farmer + helpers

    public async Task<Result<StorageFarmerDto>> FarmerAsync(Guid partyId, CancellationToken ct)
    {
        var party = await _db.Parties.AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => new { p.Id, p.Name, p.Phone, p.Balance })
            .FirstOrDefaultAsync(ct);
        if (party == null) return Error.NotFound("Farmer not found.");

        var branch = await _branch.GetAsync(ct);
        var lots = await _db.StorageLots.AsNoTracking()
            .Where(l => l.PartyId == partyId && l.Status != StorageLotStatus.Cancelled
                && (branch.FilterBranchId == null || l.BranchId == branch.FilterBranchId))
            .OrderByDescending(l => l.ReceivedOn).ThenByDescending(l => l.Number)
            .ToListAsync(ct);
        var items = await ToListItemsAsync(lots, ct);

        // Rent still due on every live release of these lots.
        var ids = lots.Select(l => l.Id).ToList();
        var releases = await (
            from r in _db.StorageReleases.AsNoTracking()
            join i in _db.SalesInvoices.AsNoTracking() on r.SalesInvoiceId equals i.Id
            where ids.Contains(r.StorageLotId) && r.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Cancelled
            select new { i.GrandTotal, i.PaidAmount, i.RewardRedeemed, i.ReturnSettled }).ToListAsync(ct);

        return Result.Success(new StorageFarmerDto(
            party.Id, party.Name, party.Phone,
            items.Sum(l => l.BagsBalance), items.Sum(l => l.RentBilled),
            releases.Sum(r => Math.Max(0, r.GrandTotal - r.PaidAmount - r.RewardRedeemed - r.ReturnSettled)),
            items.Sum(l => l.AdvanceOutstanding), party.Balance, items));
    }

    private static string? Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>The season a delivery belongs to: "2026-27" for a delivery in 2026.</summary>
    internal static string SeasonOf(DateOnly date)
        => date.Year.ToString(CultureInfo.InvariantCulture) + "-" + ((date.Year + 1) % 100).ToString("00", CultureInfo.InvariantCulture);
}
