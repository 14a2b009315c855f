/*
 * Lists, fetches and moves hardware orders through their lifecycle: pending, then confirmed,
 * shipped and delivered, with cancellation allowed from any of the first three. Every transition
 * goes through ChangeAsync, which runs in a transaction, locks the order, loads it with its lines,
 * applies a check-and-change delegate and saves only when that delegate succeeds. Confirmation
 * takes stock unless StockTaken is already set. Cancellation gives stock back only when that flag
 * is set, then clears it. Shipping checks serial numbers against each product's unit count and
 * stores them as JSON, which delivery reads back to create one warranty per unit.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The <see cref="IHardwareService"/>, and the whole of the hardware row.
///
/// <para>
/// STOCK is decided at CONFIRMATION: before that nothing has been taken, so
/// nothing needs giving back. Shipping takes no more stock; delivering takes
/// no stock at all; only CANCELLING gives stock back, and only when it had
/// been taken.
/// </para>
/// </summary>
public sealed partial class HardwareService : IHardwareService
{
    public async Task<PagedResult<HardwareOrderDto>> ListOrdersAsync(
        PageRequest page, string? status, CancellationToken ct)
    {
        IQueryable<HardwareOrder> q = _db.HardwareOrders.AsNoTracking();
        // An unparseable or empty status leaves s null, and the list is then not filtered by
        // state.
        HardwareOrderStatus? s = ParseStatus(status);
        if (s is not null)
        {
            q = q.Where(o => o.Status == s);
        }
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Leading H, W and hyphens in either case are stripped before parsing, so "hw-1042"
            // becomes 1042. The phone match then uses the parsed number's text, so "0171" is
            // searched as "%171%".
            long? number = long.TryParse(page.Search.Trim().TrimStart('H', 'W', '-', 'h', 'w'), out long n) ? n : null;
            if (number is not null)
            {
                q = q.Where(o => o.Number == number || EF.Functions.ILike(o.CustomerPhone, $"%{number}%"));
            }
            else
            {
                // Each pattern adds its own Where, so every term must match, though each may match
                // any of the four columns. The backslash is passed as ILike's escape character.
                foreach (string pat in SearchTerms.Patterns(page.Search))
                {
                    string pattern = pat;
                    q = q.Where(o =>
                        EF.Functions.ILike(o.CustomerName, pattern, @"\") ||
                        EF.Functions.ILike(o.CustomerPhone, pattern, @"\") ||
                        (o.TrxId != null && EF.Functions.ILike(o.TrxId, pattern, @"\")) ||
                        EF.Functions.ILike(o.District, pattern, @"\"));
                }
            }
        }

        // Counted before Skip/Take, so the total covers every match and not just this page.
        int total = await q.CountAsync(ct);
        // ThenBy Number breaks ties between equal submission times, so paging through the list
        // neither repeats nor skips an order. The lines are included only for the page's rows.
        List<HardwareOrder> rows = await (OldestFirst(status)
                ? q.OrderBy(o => o.SubmittedAtUtc)
                : q.OrderByDescending(o => o.SubmittedAtUtc))
            .ThenBy(o => o.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Include(o => o.Lines)
            .ToListAsync(ct);
        return new PagedResult<HardwareOrderDto>(rows.Select(ToDto).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// A list filtered to a state that still needs work (pending, confirmed, shipped) shows the
    /// oldest order first, so the queue is worked in arrival order; every other list is newest first.
    /// </summary>
    private static bool OldestFirst(string? status) =>
        ParseStatus(status) is HardwareOrderStatus.Pending or HardwareOrderStatus.Confirmed or HardwareOrderStatus.Shipped;

    public async Task<Result<HardwareOrderDto>> GetOrderAsync(Guid id, CancellationToken ct)
    {
        HardwareOrder? order = await _db.HardwareOrders.AsNoTracking()
            .Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null)
        {
            return Error.NotFound("Order not found.");
        }

        HardwareOrderDto dto = ToDto(order);
        // Only the single-order view fills SerialNeeds; list rows from ListOrdersAsync leave it as
        // ToDto set it.
        return dto with { SerialNeeds = await GetInStockSerialServiceableAsync(order, ct) };
    }

    // ─── Lifecycle ───────────────────────────────────────────────────────────

    /// <summary>One order, locked, changed, saved — common to every transition.</summary>
    private Task<Result<HardwareOrderDto>> ChangeAsync(
        Guid id, Func<HardwareOrder, CancellationToken, Task<Result>> change, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async c =>
        {
            // The lock is taken before the order is read, so two transitions on the same order
            // cannot both pass the same status check, for example two confirmations each taking
            // stock.
            await UnitOfWork.LockDocumentAsync(_db, "hworder", id, c);
            HardwareOrder? order = await _db.HardwareOrders.Include(o => o.Lines)
                .FirstOrDefaultAsync(o => o.Id == id, c);
            if (order is null)
            {
                return Result.Failure<HardwareOrderDto>(Error.NotFound("Order not found."));
            }

            // The delegate both checks the order and changes the tracked entity; on failure its
            // error is returned.
            Result r = await change(order, c);
            if (r.IsFailure)
            {
                return Result.Failure<HardwareOrderDto>(r.Error);
            }
            // Reached only on success, so a refused transition is never saved.
            await _db.SaveChangesAsync(c);
            return Result.Success(ToDto(order));
        }, ct);

    public async Task<Result<HardwareOrderDto>> ConfirmAsync(Guid id, Guid actorUserId, CancellationToken ct)
    {
        Result<HardwareOrderDto> result = await ChangeAsync(id, async (order, c) =>
        {
            if (order.Status != HardwareOrderStatus.Pending)
            {
                return Result.Failure(Error.Conflict("This order has already been dealt with."));
            }
            // Cash on delivery needs no transaction ID; every other payment option must carry one
            // before it can be confirmed.
            if (order.PaymentOption != HardwarePaymentOption.CashOnDelivery && string.IsNullOrWhiteSpace(order.TrxId))
            {
                return Result.Failure(Error.Validation("This order has no transaction ID to check."));
            }

            // An order placed in the store took its stock already; only one that has not takes it
            // from the shelf here.
            Result stock = order.StockTaken ? Result.Success() : await TakeStockAsync(order, c);
            if (stock.IsFailure)
            {
                return stock;
            }
            // Set in both branches, so a later cancellation knows there is stock to give back.
            order.StockTaken = true;
            order.Status = HardwareOrderStatus.Confirmed;
            order.ConfirmedAtUtc = DateTimeOffset.UtcNow;
            order.ConfirmedByUserId = actorUserId;
            return Result.Success();
        }, ct);

        if (result.IsSuccess)
        {
            // Re-read without tracking once ChangeAsync has returned success, and the purchase is
            // tracked outside the transaction. The event key is built from the order id in N
            // format, 32 hex digits without hyphens.
            HardwareOrder booking = await _db.HardwareOrders.AsNoTracking().FirstAsync(x => x.Id == id, ct);
            await _conversions.TrackAsync(new ConversionEvent(
                "Purchase", $"purchase.hardware.{booking.Id:N}",
                booking.ConfirmedAtUtc ?? DateTimeOffset.UtcNow,
                Subject(booking), booking.Total, booking.CurrencyCode, Props(booking), false), ct);
        }
        return result;
    }

    /// <summary>
    /// Ships a confirmed order, with its serial numbers, courier note and
    /// courier cost.
    /// </summary>
    public Task<Result<HardwareOrderDto>> ShipAsync(Guid id, ShipHardwareOrderInput input, CancellationToken ct)
    {
        // A null cost passes this check, since the pattern only matches a value below zero; it is
        // refused here, before any transaction is opened.
        if (input.ShippingCost is < 0m)
        {
            return Task.FromResult<Result<HardwareOrderDto>>(Error.Validation("The courier cost cannot be negative."));
        }

        return ChangeAsync(id, async (order, c) =>
        {
            if (order.Status != HardwareOrderStatus.Confirmed)
            {
                return Result.Failure(Error.Conflict("Only a confirmed order can be shipped."));
            }

            Result<Dictionary<Guid, List<string>>> serials = await CleanSerialsAsync(order, input.Serials, c);
            if (serials.IsFailure)
            {
                return Result.Failure(serials.Error);
            }
            order.Status = HardwareOrderStatus.Shipped;
            order.ShippedAtUtc = DateTimeOffset.UtcNow;
            order.ShippingNote = Clean(input.Note, 300);
            // A missing cost is stored as null rather than zero, so "not yet known" stays distinct
            // from "free".
            order.ShippingCost = input.ShippingCost is decimal cost ? HardwarePricing.Round(cost) : null;
            // An empty serial map is stored as null, and StartWarrantiesAsync reads null as "no
            // serials".
            order.SerialsJson = serials.Value.Count == 0 ? null : JsonSerializer.Serialize(serials.Value, Json);
            return Result.Success();
        }, ct);
    }

    /// <summary>Records the courier cost of an order once it has been shipped.</summary>
    public Task<Result<HardwareOrderDto>> SetShippingCostAsync(Guid id, decimal shippingCost, CancellationToken ct)
    {
        // Unlike ShipAsync, a cost is required here.
        if (shippingCost < 0)
        {
            return Task.FromResult<Result<HardwareOrderDto>>(Error.Validation("The courier cost cannot be negative."));
        }

        return ChangeAsync(id, (order, _) =>
        {
            // The cost can still be set after delivery or cancellation, provided the order was
            // shipped. An order cancelled while still pending has no ShippedAtUtc and is refused.
            if (order.ShippedAtUtc is null || order.Status is not (HardwareOrderStatus.Shipped
                    or HardwareOrderStatus.Delivered or HardwareOrderStatus.Cancelled))
            {
                return Task.FromResult(Result.Failure(Error.Conflict("Only a shipped order has a courier cost.")));
            }
            order.ShippingCost = HardwarePricing.Round(shippingCost);
            return Task.FromResult(Result.Success());
        }, ct);
    }

    public Task<Result<HardwareOrderDto>> DeliverAsync(Guid id, CancellationToken ct) =>
        ChangeAsync(id, async (order, c) =>
        {
            if (order.Status != HardwareOrderStatus.Shipped)
            {
                return Result.Failure(Error.Conflict("Only a shipped order can be marked delivered."));
            }
            order.Status = HardwareOrderStatus.Delivered;
            order.DeliveredAtUtc = DateTimeOffset.UtcNow;
            // The warranties are added to the same context, so ChangeAsync saves them together
            // with the Delivered status in one transaction.
            await StartWarrantiesAsync(order, c);
            return Result.Success();
        }, ct);

    // ─── Serial numbers ──────────────────────────────────────────────────────

    /// <summary>
    /// Checks the serials handed to shipping — tidies them, drops repeats, and
    /// refuses a serial for an item not in the order or more serials than the
    /// order has units.
    /// </summary>
    private async Task<Result<Dictionary<Guid, List<string>>>> CleanSerialsAsync(
        HardwareOrder order, Dictionary<Guid, List<string>>? raw, CancellationToken ct)
    {
        Dictionary<Guid, List<string>> result = new();
        // No serials is not an error; the empty map makes ShipAsync store null.
        if (raw is null || raw.Count == 0)
        {
            return Result.Success(result);
        }

        // StockNeeds gives units per product. Names are loaded only to word the error below.
        SortedDictionary<Guid, int> need = StockNeeds(order);
        Dictionary<Guid, string> names = await _db.HardwareProducts.AsNoTracking()
            .Where(p => need.Keys.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        foreach ((Guid productId, List<string>? given) in raw)
        {
            // One serial for a product outside the order refuses the whole shipment; nothing is
            // stored.
            if (!need.TryGetValue(productId, out int units))
            {
                return Error.Validation("A serial number was given for an item that is not in this order.");
            }
            // Values Clean returns as null are dropped by OfType. Repeats that differ only in case
            // collapse to the first one, so ["ab1", "AB1"] keeps just "ab1".
            List<string> serials = (given ?? []).Select(v => Clean(v, 100)).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // For example, three distinct serials for a line of two units fail with "Name: 3
            // serial numbers for 2 unit(s).". Fewer serials than units are allowed.
            if (serials.Count > units)
            {
                return Error.Validation(
                    $"{names.GetValueOrDefault(productId, "An item")}: {serials.Count} serial numbers for {units} unit(s).");
            }
            // Products whose serials all cleaned away are left out of the map entirely.
            if (serials.Count > 0)
            {
                result[productId] = serials;
            }
        }
        return Result.Success(result);
    }

    /// <summary>
    /// One warranty per delivered unit of every product that carries one,
    /// starting on the day of delivery and carrying the unit's serial where
    /// one was recorded at shipping.
    /// </summary>
    private async Task StartWarrantiesAsync(HardwareOrder order, CancellationToken ct)
    {
        SortedDictionary<Guid, int> need = StockNeeds(order);
        // Only products with a positive WarrantyMonths are loaded, so items without a warranty get
        // no rows.
        List<Guid> ids = need.Keys.ToList();
        List<HardwareProduct> products = await _db.HardwareProducts.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.WarrantyMonths > 0)
            .ToListAsync(ct);
        if (products.Count == 0)
        {
            return;
        }

        // Missing JSON, or JSON that deserializes to null, both give an empty map, and every
        // warranty then has no serial.
        Dictionary<Guid, List<string>> serials = order.SerialsJson is not null
            ? JsonSerializer.Deserialize<Dictionary<Guid, List<string>>>(order.SerialsJson, Json)
                ?? new Dictionary<Guid, List<string>>()
            : new Dictionary<Guid, List<string>>();
        // DeliverAsync sets DeliveredAtUtc just before this call, so the start is the local day of
        // delivery.
        DateOnly startsOn = LocalDay(order.DeliveredAtUtc ?? DateTimeOffset.UtcNow);
        // Sorting by name fixes the order in which warranty rows are added.
        foreach (HardwareProduct product in products.OrderBy(p => p.Name))
        {
            List<string> given = serials.GetValueOrDefault(product.Id) ?? [];
            // Serials are handed out in stored order. With three units and two serials, warranties
            // 0 and 1 carry them and the third has none.
            for (int i = 0; i < need[product.Id]; i++)
            {
                _db.HardwareWarranties.Add(new HardwareWarranty
                {
                    OrderId = order.Id,
                    OrderNumber = order.Number,
                    ProductId = product.Id,
                    ProductName = product.Name,
                    SerialNumber = i < given.Count ? given[i] : null,
                    CustomerName = order.CustomerName,
                    CustomerPhone = order.CustomerPhone,
                    Months = product.WarrantyMonths,
                    StartsOn = startsOn,
                    EndsOn = HardwareCosting.WarrantyEnds(startsOn, product.WarrantyMonths),
                });
            }
        }
    }

    /// <summary>
    /// Cancels an order. If stock had been taken it is given back, and the
    /// reason is kept on the booking.
    /// </summary>
    public Task<Result<HardwareOrderDto>> CancelAsync(Guid id, string reason, Guid actorUserId, CancellationToken ct)
    {
        // A reason that Clean reduces to null is refused before any transaction or lock is taken.
        string? why = Clean(reason, 500);
        if (why is null)
        {
            return Task.FromResult<Result<HardwareOrderDto>>(Error.Validation("Say why, so it is on record."));
        }

        return ChangeAsync(id, async (order, c) =>
        {
            // Delivered and already-cancelled orders are refused, so a cancellation never runs
            // twice on the same order.
            if (order.Status is not (HardwareOrderStatus.Pending or HardwareOrderStatus.Confirmed or HardwareOrderStatus.Shipped))
            {
                return Result.Failure(Error.Conflict("This order can no longer be cancelled."));
            }

            // Stock is given back only when it had been taken, and the flag is cleared so it
            // cannot be returned twice.
            if (order.StockTaken)
            {
                // Runs for a confirmed or shipped order, and for a pending one only if it was
                // placed in the store with its stock already taken.
                await ReturnStockAsync(order, c);
                order.StockTaken = false;
            }
            Close(order, HardwareOrderStatus.Cancelled, why, actorUserId);
            return Result.Success();
        }, ct);
    }
}
