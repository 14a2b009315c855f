/*
 * Rejects pending hardware orders, lists and searches warranties, records serial numbers, opens
 * and updates warranty repair claims, and takes stock for an order. All of these work through the
 * shared `_db` context. Rejection puts back stock through `ReturnStockAsync` when `StockTaken`
 * says the order holds some. `TakeStockAsync` decrements each shelf and then writes the locked
 * unit costs back onto the order's lines. Claim methods reload the warranty without tracking after
 * saving, so the returned DTO shows the stored claims.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class HardwareService : IHardwareService
{
    public async Task<Result<HardwareOrderDto>> RejectAsync(Guid id, string reason, Guid actorUserId, CancellationToken ct)
    {
        var why = Clean(reason, 500);
        // A reason that `Clean` turns into null is refused before any order is loaded.
        if (why is null) return Error.Validation("Say why, so the customer knows what to fix.");
        var result = await ChangeAsync(id, async (order, c) =>
        {
            // This check runs inside the callback passed to `ChangeAsync`. A failure returned here
            // comes back as the method's result, and the order is not closed.
            if (order.Status != HardwareOrderStatus.Pending) return Result.Failure(Error.Conflict("Only an order waiting for review can be rejected."));
            // The stock the order took when it was placed goes back to the shelf, once.
            if (order.StockTaken)
            {
                await ReturnStockAsync(order, c);
                order.StockTaken = false;
            }
            Close(order, HardwareOrderStatus.Rejected, why, actorUserId);
            return Result.Success();
        }, ct);

        // A rejection pays no one, but it is still the moment the funnel ends.
        if (result.IsSuccess && result.Value.TrxId is not null)
        {
            // Read back without tracking to get the stored `ClosedAtUtc` set by `Close`. The event
            // key is built from the order id in N format, so it is the same string each time for
            // one order.
            var current = await _db.HardwareOrders.AsNoTracking().FirstAsync(x => x.Id == id, ct);
            await _conversions.TrackAsync(new ConversionEvent(
                "PaymentRejected", $"rejected.hardware.{current.Id:N}",
                current.ClosedAtUtc ?? DateTimeOffset.UtcNow, Subject(current), current.AdvanceDue, current.CurrencyCode, Props(current)), ct);
        }
        return result;
    }

    public async Task<PagedResult<HardwareWarrantyDto>> ListWarrantiesAsync(PageRequest page, string state, CancellationToken ct)
    {
        // The same local day drives both the active/expired filter and `ToDto`, so a row's state
        // agrees with the tab it was listed under.
        var today = LocalDay(DateTimeOffset.UtcNow);
        var q = _db.HardwareWarranties.AsNoTracking().AsQueryable();
        // A null or unrecognised state falls to the default arm and lists every warranty.
        q = state?.Trim().ToLowerInvariant() switch
        {
            "active" => q.Where(w => w.EndsOn >= today),
            "expired" => q.Where(w => w.EndsOn < today),
            "claims" => q.Where(w => w.Claims.Any(c => c.Status == HardwareClaimStatus.Open || c.Status == HardwareClaimStatus.InRepair)),
            "noserial" => q.Where(w => w.SerialNumber == null),
            _ => q,
        };

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Leading H, W and dash characters are stripped in any order and case, so "HW-1042"
            // and "w1042" both search order number 1042. Text that still isn't a number leaves
            // `number` null and skips that test.
            long? number = long.TryParse(page.Search.Trim().TrimStart('H', 'W', '-', 'h', 'w'), out var parsed) ? parsed : null;
            // Each pattern adds its own `Where`, so a row must match every pattern. Within one
            // pattern, any one field may match; `&&` binds tighter than `||`, keeping each null
            // check paired with its field.
            foreach (var pat in SearchTerms.Patterns(page.Search))
            {
                q = q.Where(w => number != null && w.OrderNumber == number
                    || w.SerialNumber != null && EF.Functions.ILike(w.SerialNumber, pat, "\\")
                    || EF.Functions.ILike(w.CustomerName, pat, "\\")
                    || EF.Functions.ILike(w.CustomerPhone, pat, "\\")
                    || EF.Functions.ILike(w.ProductName, pat, "\\"));
            }
        }

        // Counted on the filtered query before paging, so the total covers all matching rows.
        var total = await q.CountAsync(ct);
        // Ending the sort on `Id` breaks every tie, so rows cannot shift between pages when
        // earlier keys are equal.
        var rows = await q.OrderByDescending(w => w.StartsOn).ThenByDescending(w => w.OrderNumber).ThenBy(w => w.ProductName).ThenBy(w => w.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Include(w => w.Claims)
            .ToListAsync(ct);
        return new PagedResult<HardwareWarrantyDto>(rows.Select(w => ToDto(w, today)).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<HardwareWarrantyDto>> SetSerialAsync(Guid warrantyId, string serialNumber, CancellationToken ct)
    {
        var w = await _db.HardwareWarranties.Include(x => x.Claims).FirstOrDefaultAsync(x => x.Id == warrantyId, ct);
        if (w is null) return Error.NotFound("Warranty not found.");
        // When `Clean` yields null, as it does for the refused reasons above, the serial is stored
        // as null, and the "noserial" filter then lists the unit.
        w.SerialNumber = Clean(serialNumber, 100);
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(w, LocalDay(DateTimeOffset.UtcNow)));
    }

    public async Task<Result<HardwareWarrantyDto>> OpenClaimAsync(Guid warrantyId, string problem, CancellationToken ct)
    {
        var what = Clean(problem, 1000);
        if (what is null) return Error.Validation("Describe the fault.");
        var w = await _db.HardwareWarranties.Include(x => x.Claims).FirstOrDefaultAsync(x => x.Id == warrantyId, ct);
        if (w is null) return Error.NotFound("Warranty not found.");
        // Only `Open` and `InRepair` count as open. A unit may carry any number of settled claims
        // alongside one open claim.
        if (w.Claims.Any(c => c.Status is HardwareClaimStatus.Open or HardwareClaimStatus.InRepair))
            return Error.Conflict("This unit already has an open claim. Update that one.");

        _db.HardwareWarrantyClaims.Add(new HardwareWarrantyClaim { WarrantyId = w.Id, Problem = what });
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Any `DbUpdateException` from the save is reported as this conflict, which also
            // covers a claim added after the check above.
            return Error.Conflict("This unit already has an open claim. Update that one.");
        }
        // Reloaded so the DTO includes the new claim as saved.
        return Result.Success(ToDto(await ReloadWarrantyAsync(w.Id, ct), LocalDay(DateTimeOffset.UtcNow)));
    }

    public async Task<Result<HardwareWarrantyDto>> UpdateClaimAsync(Guid claimId, UpdateHardwareClaimInput input, CancellationToken ct)
    {
        // Underscores are removed and case is ignored, so "in_repair" parses as `InRepair`.
        // `IsDefined` rejects numeric strings such as "7", which `TryParse` would otherwise
        // accept.
        if (!Enum.TryParse<HardwareClaimStatus>(input.Status?.Replace("_", ""), true, out var status) || !Enum.IsDefined(status))
            return Error.Validation("Choose a claim status.");
        if (input.RepairCost < 0) return Error.Validation("The repair cost cannot be negative.");

        var claim = await _db.HardwareWarrantyClaims.FirstOrDefaultAsync(c => c.Id == claimId, ct);
        if (claim is null) return Error.NotFound("Claim not found.");

        // Every status other than `Open` and `InRepair` counts as settled and needs a resolution.
        var settled = status is not (HardwareClaimStatus.Open or HardwareClaimStatus.InRepair);
        if (settled && Clean(input.Resolution, 1000) is null)
            return Error.Validation("Say what was done, so it is on record.");
        // A settled claim's cost is frozen. Moving it back to `InRepair` clears `ResolvedAtUtc` at
        // the step below, which lifts the freeze; settling again stamps a new time.
        if (settled && claim.ResolvedAtUtc.HasValue && HardwarePricing.Round(input.RepairCost) != claim.RepairCost)
            return Error.Conflict("This claim is settled and its cost is already counted. Set it back to In repair to change the cost.");

        claim.Status = status;
        claim.Resolution = Clean(input.Resolution, 1000);
        claim.RepairCost = HardwarePricing.Round(input.RepairCost);
        // Re-saving an already settled claim keeps its first resolution time.
        claim.ResolvedAtUtc = settled ? claim.ResolvedAtUtc ?? DateTimeOffset.UtcNow : null;
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Reopening a settled claim can clash with another claim already open on the same
            // unit.
            return Error.Conflict("This unit already has another open claim.");
        }
        return Result.Success(ToDto(await ReloadWarrantyAsync(claim.WarrantyId, ct), LocalDay(DateTimeOffset.UtcNow)));
    }

    private Task<HardwareWarranty> ReloadWarrantyAsync(Guid id, CancellationToken ct) =>
        _db.HardwareWarranties.AsNoTracking().Include(w => w.Claims).FirstAsync(w => w.Id == id, ct);

    /// <summary>
    /// Sets the closing fields only; the caller is responsible for saving.
    /// </summary>
    private static void Close(HardwareOrder order, HardwareOrderStatus status, string reason, Guid actor)
    {
        order.Status = status;
        order.CloseReason = reason;
        order.ClosedAtUtc = DateTimeOffset.UtcNow;
        order.ClosedByUserId = actor;
    }

    /// <summary>
    /// What the whole order takes from each product's shelf, summed across its lines.
    /// </summary>
    private static SortedDictionary<Guid, int> StockNeeds(HardwareOrder order)
    {
        // Sorted by product id so every order takes shelves in the same order, keeping
        // concurrent orders from locking rows in opposite orders. Components of the same
        // product across lines are summed, e.g. 2 per unit on a 3-unit line plus 1 on another line
        // gives 7.
        var needs = new SortedDictionary<Guid, int>();
        foreach (var line in order.Lines)
            foreach (var c in JsonSerializer.Deserialize<List<HardwareComponent>>(line.ComponentsJson, Json) ?? [])
                needs[c.ProductId] = needs.GetValueOrDefault(c.ProductId) + c.Qty * line.Quantity;
        return needs;
    }

    /// <summary>
    /// Returns a failure at the first shelf that cannot cover its need. Costs are written to the
    /// lines only after every shelf has been taken.
    /// </summary>
    private async Task<Result> TakeStockAsync(HardwareOrder order, CancellationToken ct)
    {
        var costs = new Dictionary<Guid, decimal>();

        // An order can use the last units a shelf holds. A read cannot see that
        // another has just taken theirs, so the write is the answer, not the read.
        foreach (var (productId, qty) in StockNeeds(order))
        {
            // The decrement and the stock check are one conditional UPDATE, so two orders
            // racing for the last units cannot both succeed; an empty RETURNING set means the
            // shelf held fewer than qty.
            var left = await _db.Database.SqlQuery<ShelfRow>(
                $"UPDATE hardware_products SET \"StockOnHand\" = \"StockOnHand\" - {qty} WHERE \"Id\" = {productId} AND \"StockOnHand\" >= {qty} RETURNING \"StockOnHand\", \"CostPrice\"")
                .ToListAsync(ct);
            // An empty result also occurs when no product has this id, which is why the name
            // lookup falls back to "an item".
            if (left.Count == 0)
            {
                var name = await _db.HardwareProducts.AsNoTracking().Where(p => p.Id == productId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "an item";
                return Result.Failure(Error.Conflict($"Not enough stock of {name} for this order."));
            }
            // Cost locked here, where the shelf was actually taken, not where the proposal was read.
            costs[productId] = left[0].CostPrice;
            // The movement records the quantity as negative, along with the stock left after the
            // decrement and the unit cost.
            _db.HardwareStockMovements.Add(Movement(productId, "sale", -qty, left[0].CostPrice, left[0].StockOnHand, left[0].CostPrice, order.Id));
        }

        foreach (var line in order.Lines)
        {
            var baked = JsonSerializer.Deserialize<List<HardwareComponent>>(line.ComponentsJson, Json) ?? [];
            // Each component gets the cost locked for its product. For example, 2 units at 15 and
            // 1 unit at 40 on a 3-unit line give a line cost of (30 + 40) × 3 = 210.
            baked = [.. baked.Select(c => c with { UnitCost = costs.GetValueOrDefault(c.ProductId) })];
            line.ComponentsJson = JsonSerializer.Serialize(baked, Json);
            line.CostTotal = HardwarePricing.Round(baked.Sum(c => c.Qty * c.UnitCost!.Value) * line.Quantity);
        }
        order.CostTotal = order.Lines.Sum(l => l.CostTotal);
        // The cost is marked incomplete when the order took no components or when any product's
        // cost price is zero.
        order.CostComplete = costs.Count > 0 && costs.Values.All(c => c > 0);
        return Result.Success();
    }
}
