using System.Text.Json.Nodes;
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Builds the two baskets an open order splits into when part of it is moved to a
/// second bill.
/// </summary>
public static class OpenOrderSplit
{
    public static Result<(JsonObject Kept, JsonObject Moved)> Apply(
        JsonObject basket, IReadOnlyList<SplitLine> moves, decimal? keptTotal, decimal? movedTotal)
    {
        // Without a cart object there is nothing to divide, so it is rejected before any pick is
        // checked.
        if (basket["cart"] is not JsonObject cart)
        {
            return Error.Validation("This table has no items to split.");
        }

        if (moves.Count == 0)
        {
            return Error.Validation("Pick what to move to the new bill.");
        }

        // The same line may be named twice when two of an item are taken apart; the
        // two picks count towards one quantity.
        var want = new Dictionary<string, decimal>();
        foreach (var m in moves)
        {
            if (string.IsNullOrWhiteSpace(m.LineId))
            {
                return Error.Validation("A line to move is not valid.");
            }

            if (m.Qty <= 0)
            {
                return Error.Validation("The quantity to move must be more than zero.");
            }

            // Quantities for the same line are added, so a line picked as 1 and 2 moves 3.
            want[m.LineId] = want.GetValueOrDefault(m.LineId) + m.Qty;
        }

        // Both bills start as full copies, so every field not rebuilt below carries over from the
        // original basket.
        var kept = (JsonObject)basket.DeepClone();
        var moved = (JsonObject)basket.DeepClone();
        var keptCart = new JsonObject();
        var movedCart = new JsonObject();
        var keptSent = new JsonObject();
        var movedSent = new JsonObject();
        var sent = basket["kitchenSent"] as JsonObject;

        foreach (var (key, node) in cart)
        {
            if (node is not JsonObject line)
            {
                continue;
            }

            var qty = Qty(line);
            var take = want.GetValueOrDefault(key);
            // The check uses the added-up picks, so two picks that each fit can still fail
            // together.
            if (take > qty)
            {
                return Error.Validation("You asked to move more than the table has of an item.");
            }

            // What stays on this table, and what goes to the new bill.
            var stay = qty - take;
            if (stay > 0)
            {
                keptCart[key] = Line(line, stay, true);
            }

            if (take > 0)
            {
                movedCart[key] = Line(line, take, false);
            }

            // Units already sent to the kitchen count first against what stays; the
            // rest follow the moved units to the new bill.
            if (sent?[key] is JsonObject note)
            {
                var noteQty = Qty(note);
                var noteMove = Math.Min(noteQty, stay);
                // Example: 5 of an item, 3 sent to the kitchen, 2 moved. 3 stay, so all 3 sent
                // units stay and none move. If 4 were sent, 3 stay and 1 goes with the moved
                // units.
                var noteTake = Math.Min(take, noteQty - noteMove);
                if (noteMove > 0)
                {
                    keptSent[key] = Sent(note, noteMove);
                }

                if (noteTake > 0)
                {
                    movedSent[key] = Sent(note, noteTake);
                }
            }
        }

        // Runs after the cart loop, so an error for too large a quantity comes before one for a
        // line that is gone.
        foreach (var key in want.Keys)
        {
            if (!cart.ContainsKey(key))
            {
                return Error.Validation("An item to move is not on this table any more.");
            }
        }

        // Kitchen tickets with no line left in the cart stay with this table.
        if (sent is not null)
        {
            foreach (var (key, node) in sent)
            {
                if (!cart.ContainsKey(key) && node is JsonObject note)
                {
                    // A ticket whose line is not in the cart is copied whole to this table and
                    // never to the new bill.
                    keptSent[key] = note.DeepClone();
                }
            }
        }

        // Reached when every pick named a line that is not an object, since those lines are
        // skipped above.
        if (movedCart.Count == 0)
        {
            return Error.Validation("Pick what to move to the new bill.");
        }

        // Moving every unit would leave this bill empty, so the whole table has to be billed as it
        // stands.
        if (keptCart.Count == 0)
        {
            return Error.Validation("That would leave this table empty. Bill it as it is instead.");
        }

        kept["cart"] = keptCart;
        moved["cart"] = movedCart;
        if (sent is not null)
        {
            kept["kitchenSent"] = keptSent;
            moved["kitchenSent"] = movedSent;
        }
        else
        {
            // With no kitchen tickets on the old basket, the new one carries none either.
            moved.Remove("kitchenSent");
        }

        // The new bill starts without discount, charges or redeemed rewards. A
        // percentage charge that is switched on stays on, so it is worked out again
        // on the new bill's own amount.
        var showPending = ChargePercent(basket) > 0
            && basket["chargesOn"] is JsonValue owes && owes.TryGetValue<bool>(out var on) && on;

        foreach (var (flag, zero) in new[]
        {
            ("discountOn", JsonValue.Create(false)),
            ("discountValue", JsonValue.Create(0)),
            ("chargesOn", JsonValue.Create(false)),
            ("chargesAmt", JsonValue.Create(0)),
            ("chargesLabel", JsonValue.Create("")),
            ("chargesPct", null),
            ("rewardRedeemed", JsonValue.Create(0)),
        })
        {
            // A switched-on percentage charge keeps its flag, label and percent on the new bill;
            // only its worked amount is zeroed, because it belongs to the old bill's total.
            if (showPending && flag is "chargesOn" or "chargesLabel" or "chargesPct")
            {
                continue;
            }

            // Only keys already in the basket are reset; missing ones are not added.
            if (moved.ContainsKey(flag))
            {
                moved[flag] = zero;
            }
        }

        // The new bill drops the note; both get fresh counts and lose any preview.
        moved.Remove("note");
        foreach (var b in new[] { kept, moved })
        {
            var c = (JsonObject)b["cart"]!;
            // Sums the quantities, not the lines: a line of 2.5 adds 2.5, and entries that are not
            // objects add nothing.
            b["itemCount"] = c.Sum(p => p.Value is JsonObject l ? Qty(l) : 0);
            b["lineCount"] = c.Count;
            b.Remove("preview");
        }

        SplitPhoneLines(basket, kept, moved, cart, want);

        // The totals are the ones the caller worked out for each bill.
        kept["total"] = keptTotal ?? 0;
        moved["total"] = movedTotal ?? 0;
        return Result.Success((kept, moved));
    }

    /// <summary>
    /// Divides the lines of a phone order by the same quantities as the cart. Does
    /// nothing when the basket holds no phone lines.
    /// </summary>
    private static void SplitPhoneLines(
        JsonObject basket, JsonObject kept, JsonObject moved,
        JsonObject cart, Dictionary<string, decimal> want)
    {
        if (basket["phone"] is not JsonObject phone || phone["lines"] is not JsonArray lines)
        {
            return;
        }

        var keptLines = new JsonArray();
        var movedLines = new JsonArray();
        var left = new Dictionary<string, decimal>(want);
        foreach (var node in lines)
        {
            // Phone lines with no string line key have no match in the cart and are left off both
            // bills.
            if (node is not JsonObject l || l["lineKey"] is not JsonValue key
                || !key.TryGetValue<string>(out var index))
            {
                continue;
            }

            var qty = Qty(l);
            // Capped at the line's own quantity, because several phone lines may share one cart
            // key and each may hold less than the amount moved.
            var take = Math.Min(left.GetValueOrDefault(index), qty);
            left[index] = left.GetValueOrDefault(index) - take;
            var stay = qty - take;
            if (stay > 0)
            {
                var piece = (JsonObject)l.DeepClone();
                piece["qty"] = stay;
                keptLines.Add(piece);
            }

            if (take > 0)
            {
                var piece = (JsonObject)l.DeepClone();
                piece["qty"] = take;
                movedLines.Add(piece);
            }
        }

        // Written back whatever they now hold, even nothing.
        if (kept["phone"] is JsonObject keptPhone)
        {
            // Written only when the bill already has a phone object; none is created here.
            keptPhone["lines"] = keptLines;
        }

        if (moved["phone"] is JsonObject movedPhone)
        {
            movedPhone["lines"] = movedLines;
        }
    }

    private static decimal ChargePercent(JsonObject basket)
        => basket["chargesPct"] is JsonValue v && v.TryGetValue<decimal>(out var p) && p > 0 ? p : 0;

    private static decimal Qty(JsonObject o)
        => o["qty"] is JsonValue v && v.TryGetValue<decimal>(out var q) ? q : 0;

    /// <summary>
    /// A copy of a kitchen ticket entry with the given quantity.
    /// </summary>
    private static JsonObject Sent(JsonObject s, decimal qty)
    {
        var c = (JsonObject)s.DeepClone();
        c["qty"] = qty;
        return c;
    }

    /// <summary>
    /// A copy of a line with the given quantity. Serial numbers are divided: the
    /// first piece takes them from the front, the other from the back.
    /// </summary>
    private static JsonObject Line(JsonObject line, decimal qty, bool first)
    {
        var piece = (JsonObject)line.DeepClone();
        piece["qty"] = qty;
        if (piece["serials"] is JsonArray serials && serials.Count > 0)
        {
            var all = serials.Select(x => x?.DeepClone()).ToList();
            // Only whole units get a serial, and never more than the line has: a quantity of 2.7
            // with 5 serials keeps 2. When the two pieces hold fewer units than there are serials,
            // the serials in the middle go to neither.
            var kept = (int)Math.Min(all.Count, Math.Floor(qty));
            piece["serials"] = new JsonArray((first ? all.Take(kept) : all.TakeLast(kept)).ToArray());
        }

        return piece;
    }
}
