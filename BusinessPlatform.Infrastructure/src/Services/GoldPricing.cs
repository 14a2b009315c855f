using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>One gold rate, as the desk set it.</summary>
internal sealed record GoldRateInfo(
    string Karat, decimal SellPerVori, decimal BuyPerVori);

/// <summary>
/// Gold lines are priced server side from the rate on file for the
/// bill's date, per karat.
/// </summary>
internal static class GoldPricing
{
    /// <summary>Gold is priced in the base unit (vori).</summary>
    public const string BaseUnitSymbol = "vori";

    /// <summary>
    /// The rate for one karat on one date, with its karat spelled the
    /// house way. Fails when no rate is set for that date;
    /// <paramref name="isToday"/> only picks the wording.
    /// </summary>
    public static async Task<Result<GoldRateInfo>> RateAsync(
        AppDbContext db, DateOnly date, string karat,
        CancellationToken ct, bool isToday = true)
    {
        var name = GoldKarats.Clean(karat);
        var key = GoldKarats.Key(name);
        var rate = await db.GoldRates.AsNoTracking()
            .Where(r => r.Date == date && r.Karat.ToLower().Replace(" ", "") == key)
            .Select(r => new GoldRateInfo(r.Karat, r.SellPerVori, r.BuyPerVori))
            .FirstOrDefaultAsync(ct);
        if (rate is not null)
        {
            return Result.Success(rate with { Karat = name });
        }

        return Result.Failure<GoldRateInfo>(Error.Validation(isToday
            ? $"Set today's {name} gold rate first (আজকের {name} দর দিন)."
            : $"There is no {name} gold rate for {date:dd MMM yyyy}, the date of this bill. "
                + "Set that day's rate or date the bill today."));
    }

    /// <summary>
    /// The rate the screen used against the one on file. A difference
    /// of 0.005 or more is a conflict; <paramref name="replay"/> words it
    /// for an offline bill.
    /// </summary>
    public static Error? CheckSeen(
        IReadOnlyList<GoldRateSeen>? seen, GoldRateInfo onFile,
        DateOnly date, bool buy, bool replay)
    {
        var was = seen?.FirstOrDefault(x =>
            GoldKarats.Key(x.Karat) == GoldKarats.Key(onFile.Karat));
        if (was is null)
        {
            return null;
        }

        var seenRate = buy ? was.BuyPerVori : was.SellPerVori;
        var onFileRate = buy ? onFile.BuyPerVori : onFile.SellPerVori;
        if (Math.Abs(seenRate - onFileRate) < 0.005m)
        {
            return null;
        }

        var what = buy ? "buy" : "sell";
        return replay
            ? Error.Conflict(
                $"This offline bill priced {onFile.Karat} gold at {M(seenRate)} per vori ({what}), "
                + $"but the rate on file for {D(date)} is {M(onFileRate)}. "
                + "Nothing was saved: the owner must check that day's rate, then the bill can be sent again.")
            : Error.Conflict(
                $"The {onFile.Karat} {what} rate is {M(onFileRate)} per vori for {D(date)}; "
                + $"the screen used {M(seenRate)}. Nothing was saved. "
                + "Look at the new price and bill again.");
    }

    private static string M(decimal v) =>
        v.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static string D(DateOnly d) =>
        d.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The business owner always may; anyone else needs the given
    /// permission.
    /// </summary>
    public static async Task<bool> MayAsync(
        AppDbContext db, ICurrentUser user,
        Application.Abstractions.IUserPermissions permissions,
        string right, CancellationToken ct)
    {
        var owner = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        return user.UserId == owner
            || await permissions.HasAsync(right, ct);
    }

    /// <summary>Which piece a serialised line scanned, in this business.</summary>
    public static Task<ProductSerial?> PieceAsync(
        AppDbContext db, Guid productId, string serial, CancellationToken ct)
    {
        var key = SerialLedger.Primary(serial);
        return db.ProductSerials.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ProductId == productId
                && (x.Serial.ToUpper() == key
                    || (x.Serial2 != null && x.Serial2.ToUpper() == key)), ct);
    }

    /// <summary>
    /// The making charge of a gold line: the line's own, else the
    /// piece's, else the product's. It can't be negative, and a
    /// percentage can't be over 100.
    /// </summary>
    public static Result<(MakingType Type, decimal Value)> Making(
        MakingType? lineType, decimal? lineValue,
        ProductSerial? piece, Product product)
    {
        var type = lineType ?? piece?.MakingType
            ?? product.MakingType ?? MakingType.Fixed;
        var value = lineType is not null
            ? lineValue.GetValueOrDefault()
            : piece?.MakingType is not null
                ? piece.MakingValue.GetValueOrDefault() : product.MakingValue;
        if (value < 0)
        {
            return Result.Failure<(MakingType, decimal)>(
                Error.Validation("The making charge can't be negative."));
        }
        if (type == MakingType.Percent && value > 100)
        {
            return Result.Failure<(MakingType, decimal)>(
                Error.Validation("The making charge can't be more than 100%."));
        }

        return Result.Success((type, value));
    }

    /// <summary>
    /// Prices every gold line of a sale from the gold rate of
    /// <paramref name="rateDate"/>, and returns the priced input with
    /// each line's price and the serial of any scanned piece.
    /// </summary>
    public static async Task<Result<(
        CreateSalesInvoice Input,
        Dictionary<int, GoldPrice> Prices,
        Dictionary<int, string> Scans)>> ApplyAsync(
        AppDbContext db, CreateSalesInvoice input,
        IReadOnlyDictionary<Guid, Product> products,
        IReadOnlyList<ProductUnit> productUnits,
        DateOnly rateDate,
        DateOnly today,
        bool replay,
        Func<CancellationToken, Task<bool>>? mayOverrideMaking,
        Action<string>? replayNote,
        CancellationToken ct)
    {
        var lines = input.Lines.ToList();
        var any = lines
            .Any(l => products.TryGetValue(l.ProductId, out var p) && p.IsGold);
        if (!any)
        {
            return Result.Success((input, new Dictionary<int, GoldPrice>(),
                new Dictionary<int, string>()));
        }

        var prices = new Dictionary<int, GoldPrice>();
        var scans = new Dictionary<int, string>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!products.TryGetValue(line.ProductId, out var product) || !product.IsGold)
            {
                continue;
            }

            var karat = GoldKarats.Clean(product.GoldKarat);
            if (karat.Length == 0)
            {
                return Result.Failure<(CreateSalesInvoice,
                    Dictionary<int, GoldPrice>, Dictionary<int, string>)>(
                    Error.Validation($"{product.Name} is gold, but its karat is not one you price by."));
            }

            var rate = await RateAsync(db, rateDate, karat, ct, isToday: rateDate.Equals(today));
            if (!rate.IsSuccess)
            {
                return Result.Failure<(CreateSalesInvoice,
                    Dictionary<int, GoldPrice>, Dictionary<int, string>)>(rate.Error!);
            }

            // One piece may carry two tags. A scan by either one names
            // the same piece and charges its own making; a typed weight
            // still charges the shop's declared making.
            ProductSerial? scanned = null;
            if (line.Serial is not null)
            {
                scanned = await PieceAsync(db, product.Id, line.Serial, ct);
                if (scanned is null)
                {
                    return Result.Failure<(CreateSalesInvoice,
                        Dictionary<int, GoldPrice>, Dictionary<int, string>)>(
                        Error.Validation($"{product.Name} ({line.Serial}) is not a piece you track."));
                }

                scans[i] = scanned.Serial;
            }
            var making = Making(null, null, scanned, product);
            if (!making.IsSuccess)
            {
                return Result.Failure<(CreateSalesInvoice,
                    Dictionary<int, GoldPrice>, Dictionary<int, string>)>(making.Error!);
            }

            // A tagged piece is priced by its own weight; an item sold by weight by the quantity in
            // its base unit (vori), 96 roti to the vori.
            var converter = UnitConversion.Resolve(product, productUnits, line.UnitId) ?? new UnitConverter(1m, false);
            var roti = scanned?.WeightRoti ?? converter.ToBase(line.Qty) * Vori.RotiPerVori;
            var computed = GoldMath.Price(roti, rate.Value.SellPerVori,
                making.Value.Type, making.Value.Value, scanned?.ExtraCharge ?? 0m);
            var qty = line.Qty == 0 ? 1m : line.Qty;
            var unit = Math.Round(computed.LinePrice / qty, 4, MidpointRounding.AwayFromZero);
            if (line.Rate != 0 && Math.Abs(unit - line.Rate) >= 0.005m)
            {
                if (replay)
                {
                    replayNote?.Invoke(
                        $"{karat} sell "
                        + $"{M(rate.Value.SellPerVori)} on {D(rateDate)}'s rate sheet");
                }
                else if (mayOverrideMaking is not null && !await mayOverrideMaking(ct))
                {
                    return Result.Failure<(CreateSalesInvoice,
                        Dictionary<int, GoldPrice>, Dictionary<int, string>)>(
                        Error.Forbidden(
                            $"{product.Name} comes to {M(computed.LinePrice)} at today's rate, "
                            + $"not {M(line.Rate * qty)}. Only the owner or a manager may change a gold price."));
                }
            }

            prices[i] = computed;
            // A price the till sent is kept once it passed the check above; else the computed one.
            lines[i] = line.Rate != 0 ? line : line with { Rate = unit };
        }

        return Result.Success((input with { Lines = lines }, prices, scans));
    }
}
