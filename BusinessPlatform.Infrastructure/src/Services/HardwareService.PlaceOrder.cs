using System.Security.Cryptography;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class HardwareService : IHardwareService
{
    // ----- orders ----------------------------------------------------------

    public async Task<Result<HardwareOrderPlacedDto>> PlaceOrderAsync(
        HardwareOrderInput input, CancellationToken ct)
    {
        // ---- replay --------------------------------------------------------
        //
        // Decided before anything else, so a refresh on the confirmation page or a double submit on
        // a slow phone returns the order that was made rather than an error. A key without an order
        // behind it is not a reason to refuse.
        if (input.IdempotencyKey is { } key)
        {
            // AsNoTracking keeps the earlier order out of the change tracker, so this request
            // cannot save it again by accident.
            if (await _db.HardwareOrders.AsNoTracking()
                    .FirstOrDefaultAsync(o => o.IdempotencyKey == key, ct) is { } earlier)
                return Result.Success(ToPlaced(earlier));
        }

        // ---- input ---------------------------------------------------------

        var name = Clean(input.CustomerName, 120);
        if (name is null) return Error.Validation("Enter your name.");

        var phone = NormalizePhone(input.CustomerPhone);
        if (phone is null) return Error.Validation("Enter a mobile number like 01XXXXXXXXX.");

        var email = Clean(input.CustomerEmail, 200);
        // Email is optional, so a blank one passes. When one is given, this check requires only an
        // @ and no spaces.
        if (email is not null && (!email.Contains('@') || email.Contains(' ')))
            return Error.Validation("That email address does not look right.");

        var address = Clean(input.Address, 500);
        if (address is null) return Error.Validation("Enter the delivery address.");

        var district = Clean(input.District, 80);
        if (district is null) return Error.Validation("Enter your district.");

        var zone = input.DeliveryZone?.Trim().ToLowerInvariant();
        // A missing zone gives null, which matches neither value and is rejected.
        if (zone is not "dhaka" and not "outside") return Error.Validation("Choose inside or outside Dhaka.");

        var payment = input.PaymentOption?.Trim().ToLowerInvariant() switch
        {
            "cod" => HardwarePaymentOption.CashOnDelivery,
            "full" => HardwarePaymentOption.FullAdvance,
            "partial" => HardwarePaymentOption.PartialAdvance,
            _ => (HardwarePaymentOption?)null,
        };
        if (payment is null) return Error.Validation("Choose how you will pay.");

        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("Your cart is empty.");
        if (input.Lines.Count > MaxCartLines)
            return Error.Validation("That is a lot of different items. Please split it into two orders.");

        // ---- merge and bound the cart ---------------------------------------
        //
        // An id is only unique within its kind, so the dedupe is kind+id, and a product bought alone
        // may sit on the same cart as a bundle that contains it: both lines stand and both need their
        // stock (`need` below already sums across lines by product).
        var lines = new List<HardwareCartLine>();
        // A missing kind is treated as a product. Repeated lines for the same item are merged
        // before the range check, so lines of 2 and 3 become one line of 5.
        foreach (var group in input.Lines.GroupBy(l => (l.Kind ?? "product", l.Id)))
        {
            if (group.Key.Item1 is not ("product" or "bundle"))
                return Error.Validation("Something in your cart is no longer sold.");
            var quantity = group.Sum(l => l.Quantity);
            // The limit applies to the merged quantity. Splitting an item across several lines
            // does not get around MaxQuantity, and a negative line can pull a merged total below
            // 1.
            if (quantity is < 1 or > MaxQuantity)
                return Error.Validation($"Order 1 to {MaxQuantity} of each item.");
            lines.Add(new HardwareCartLine(group.Key.Item1, group.Key.Id, quantity));
        }

        var settings = await GetSettingsAsync(ct);
        var payable = payment switch
        {
            HardwarePaymentOption.CashOnDelivery => settings.CodEnabled,
            HardwarePaymentOption.FullAdvance => settings.FullAdvanceEnabled,
            _ => settings.PartialAdvanceEnabled,
        };
        // An option that was turned off after the page loaded is refused here, before any payment
        // details are looked at.
        if (!payable) return Error.Validation("That way of paying is not available right now. Please choose another.");

        // ---- the advance is a manual payment -------------------------------
        //
        // Resolved before the transaction rather than inside it: ResolveAsync is a read, and a method
        // that was switched off since the customer loaded the page is an error to answer in this
        // one request.
        ManualPayMethod? method = null;
        string? trx = null;

        // Cash on delivery needs no method or transaction ID. Both stay null, and a null trx also
        // skips conversion tracking below.
        if (payment is not HardwarePaymentOption.CashOnDelivery)
        {
            method = await _methods.ResolveAsync(input.MethodId, ct);
            if (method is null)
                return Error.Validation("Choose where you sent the money.");

            // The ID is uppercased so the same transaction typed in a different case counts as
            // used, both here and for the uniqueness check on insert.
            trx = Clean(input.TrxId, 64)?.ToUpperInvariant();
            if (trx is null)
                return Error.Validation("Enter the transaction ID of your payment.");

            // This read only catches a transaction ID that was used earlier. Two submissions with
            // the same new ID at the same time both get past it, and the second is caught by the
            // DbUpdateException handler below.
            if (await TrxUsedAsync(trx, ct))
                return Error.Conflict("This transaction ID has already been used.");
        }

        // ---- price it -------------------------------------------------------

        var productIds = lines.Where(l => l.Kind == "product").Select(l => l.Id).ToList();
        var bundleIds = lines.Where(l => l.Kind == "bundle").Select(l => l.Id).ToList();
        var products = await _db.HardwareProducts.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var bundles = await _db.HardwareBundles.AsNoTracking()
            .Include(b => b.Items).ThenInclude(i => i.Product)
            .Where(b => bundleIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        // Bundles without a plan add nothing here. Several bundles that share a plan need only one
        // lookup.
        var planIds = bundles.Values.Where(b => b.PlanId is not null).Select(b => b.PlanId!.Value).Distinct().ToList();
        var plans = await _db.Plans.AsNoTracking().Where(p => planIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var orderLines = new List<HardwareOrderLine>();
        // What the order takes off the shelf, summed across lines, so two cart lines that share a
        // product (one bought alone, one inside a bundle) are checked against the same product row.
        var need = new Dictionary<Guid, int>();
        var names = new Dictionary<Guid, string>();

        foreach (var l in lines)
        {
            HardwareOrderLine line;

            if (l.Kind == "product")
            {
                // Price and advance come from the database row. The client sends only kind, id and
                // quantity.
                if (!products.TryGetValue(l.Id, out var p) || !p.IsActive || !p.IsPublic)
                    return Error.Validation("Something in your cart is no longer sold.");
                line = new HardwareOrderLine
                {
                    Kind = l.Kind,
                    ProductId = p.Id,
                    Name = p.Name,
                    NameBn = p.NameBn,
                    UnitPrice = p.Price,
                    UnitAdvance = p.AdvanceAmount,
                    ComponentsJson = JsonSerializer.Serialize(
                        new[] { new HardwareComponent(p.Id, p.Name, 1) }, Json),
                };
                need[p.Id] = need.GetValueOrDefault(p.Id) + l.Quantity;
                names[p.Id] = p.Name;
            }
            else
            {
                if (!bundles.TryGetValue(l.Id, out var b) || !b.IsActive || !b.IsPublic)
                    return Error.Validation("Something in your cart is no longer sold.");
                // A bundle is refused if any component is inactive. Components are not checked for
                // IsPublic, so a bundle may contain a product that is not sold on its own.
                if (b.Items.Any(i => !i.Product.IsActive))
                    return Error.Validation($"{b.Name} is not available right now.");

                line = new HardwareOrderLine
                {
                    Kind = l.Kind,
                    BundleId = b.Id,
                    Name = b.Name,
                    NameBn = b.NameBn,
                    UnitPrice = b.Price,
                    UnitAdvance = b.AdvanceAmount,
                    // The composition AS SOLD, by value. A bundle edited next month has changed
                    // its composition; reconstituting this order from the live bundle would lose it.
                    ComponentsJson = JsonSerializer.Serialize(
                        b.Items.Select(i => new HardwareComponent(i.ProductId, i.Product.Name, i.Quantity)).ToList(), Json),
                    SoftwareKind = b.SoftwareKind,
                    BillingCycle = b.BillingCycle,
                };
                // If the bundle's plan cannot be found, the plan fields stay empty and the order
                // still goes through.
                if (b.PlanId is { } pid && plans.TryGetValue(pid, out var plan))
                {
                    line.PlanCode = plan.Code;
                    line.PlanName = plan.Name;
                }

                foreach (var i in b.Items)
                {
                    // A bundle takes its component quantity for every bundle bought. For example,
                    // 2 printers per bundle with 3 bundles ordered needs 6 printers, and that is
                    // added to any printers on separate product lines.
                    need[i.ProductId] = need.GetValueOrDefault(i.ProductId) + i.Quantity * l.Quantity;
                    names[i.ProductId] = i.Product.Name;
                }
            }

            line.Quantity = l.Quantity;
            // The line as sold: the unit price times what was bought.
            line.LineTotal = HardwarePricing.Round(line.UnitPrice * l.Quantity);
            orderLines.Add(line);
        }

        var stock = await _db.HardwareProducts.AsNoTracking()
            .Where(p => need.Keys.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.StockOnHand, ct);

        foreach (var (id, wanted) in need)
        {
            var inStock = stock.GetValueOrDefault(id);
            // A product missing from the stock query counts as zero here, so it is reported as out
            // of stock rather than throwing.
            if (inStock <= 0) return Error.Conflict($"{names[id]} is out of stock.");
            if (inStock < wanted) return Error.Conflict($"Only {inStock} of {names[id]} left.");
        }

        var priced = HardwarePricing.Compute(orderLines.Select(l => new HardwarePriceLine(
            l.UnitPrice, l.Quantity, l.UnitAdvance)).ToList(),
            insideDhaka: zone == "dhaka", payment.Value, settings);

        // A cart with nothing to advance has no business on the advance options.
        if (payment == HardwarePaymentOption.PartialAdvance && priced.AdvanceDue <= 0)
            return Error.Validation("A partial advance is not set up for these items. Please pay in full or on delivery.");

        // ---- write ----------------------------------------------------------

        // One capture, used twice: the order's submission time and the tracking event's time are
        // the same instant.
        var submittedAt = DateTimeOffset.UtcNow;

        var order = new HardwareOrder
        {
            Status = HardwareOrderStatus.Pending,
            CustomerName = name,
            CustomerPhone = phone,
            CustomerEmail = email,
            Address = address,
            District = district,
            InsideDhaka = zone == "dhaka",
            Note = Clean(input.Note, 1000),

            PaymentOption = payment.Value,
            CurrencyCode = "BDT",
            Subtotal = priced.Subtotal,
            DeliveryCharge = priced.DeliveryCharge,
            Total = priced.Total,
            AdvanceDue = priced.AdvanceDue,
            BalanceOnDelivery = priced.BalanceOnDelivery,
            PayMethod = method?.Id,
            PayMethodLabel = method?.Label,
            TrxId = trx,
            SenderNumber = Clean(input.SenderNumber, 32),
            IdempotencyKey = input.IdempotencyKey,
            LookupCode = RandomNumberGenerator.GetHexString(20, lowercase: true),
            // The tracking block as sent, kept as plain JSON.
            AttributionJson = input.Tracking is null ? null : JsonSerializer.Serialize(input.Tracking),
            SubmittedAtUtc = submittedAt,
            Lines = orderLines,
        };

        try
        {
            // The stock check above was only informative: checkouts running together all see the
            // same stock, so each product is taken off the shelf again inside the transaction.
            var placed = await UnitOfWork.InTransactionAsync<Result>(_db, async token =>
            {
                // The document number is drawn inside the same transaction as the stock
                // decrements.
                order.Number = await NextOrderNumberAsync(token);
                // The order takes its stock here, once, with its movements and costs. A failed
                // take rolls this transaction back with the order row.
                var taken = await TakeStockAsync(order, token);
                if (taken.IsFailure)
                    return taken;
                // Marks the stock as taken, so confirming does not take it again and a cancel or
                // rejection gives it back.
                order.StockTaken = true;
                _db.HardwareOrders.Add(order);
                await _db.SaveChangesAsync(token);
                return Result.Success();
            }, ct);
            if (placed.IsFailure) return placed.Error;
        }
        catch (DbUpdateException)
        {
            // The order that failed to insert is still tracked. Clearing the tracker keeps a later
            // save on this context from trying to insert it again, and lets the lookup below read
            // fresh rows.
            _db.ChangeTracker.Clear();
            // Two requests with the same idempotency key can both pass the replay check at the
            // top. The one that loses the insert ends up here and returns the winner's order as
            // its own success, so the client sees one order either way.
            if (input.IdempotencyKey is { } k
                && await _db.HardwareOrders.AsNoTracking()
                    .FirstOrDefaultAsync(o => o.IdempotencyKey == k, ct) is { } racer)
                return Result.Success(ToPlaced(racer));

            // What remains is a unique violation on the transaction ID.
            return Error.Conflict("This transaction ID has already been used.");
        }

        // The advance is reported to conversion tracking, deduplicated with the browser pixel on
        // the client's event id. Only the ADVANCE is booked: the rest of the order is still unpaid,
        // so AdvanceDue is the exact money the buyer has just parted with.
        if (trx is not null)
            await _conversions.TrackAsync(new ConversionEvent(
                "AddPaymentInfo",
                input.Tracking?.EventId ?? $"addpayment.hardware.{order.Id:N}",
                submittedAt,
                Subject(order), priced.AdvanceDue, "BDT",
                Props(order),
                input.Tracking?.EventId is not null), ct);

        // The freshly written order is returned in the same shape as a replayed one, so the client
        // handles both alike.
        return Result.Success(ToPlaced(order));
    }

    /// <summary>The next order number, one above the highest so far (the first is 1001). Drawn
    /// under a transaction-scoped lock so two checkouts never get the same number.</summary>
    private async Task<long> NextOrderNumberAsync(CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "hardware-order-number", Guid.Empty, ct);
        var last = await _db.HardwareOrders.MaxAsync(o => (long?)o.Number, ct);
        return (last ?? 1000) + 1;
    }
}
