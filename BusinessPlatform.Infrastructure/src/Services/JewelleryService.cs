using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;

using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Jewellery;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Gold: the rate card, gold items and tagged pieces, and taking old gold in the bill. Weights are kept
/// in roti and rates per vori; a bill that takes old gold posts the sale and an old-gold purchase
/// from the same customer, and sets the one against the other.
/// </summary>
internal sealed partial class JewelleryService(
    AppDbContext db,
    ISalesService sales,
    IPurchaseService purchases,
    IJournalService journal,
    ICurrentUser user,
    IUserPermissions permissions) : IJewelleryService
{
    /// <summary>The operation key on a jewellery bill, so a tap, a retry and a replayed sync carry the same bill.</summary>
    private const string BillOperation = "jewellery.bill";

    /// <summary>The SKUs of the system-kept old-gold items, one per karat (OLDGOLD-22K). Old gold is bought,
    /// never sold, so these items are left out of the gold item lists and can't be edited here.</summary>
    internal const string OldGoldSkuPrefix = "OLDGOLD-";

    /// <summary>The name prefix on a system-kept old-gold item ("Old gold 22K"). The report turns the
    /// tail back into the karat.</summary>
    private const string OldGoldNamePrefix = "Old gold ";

    /// <summary>A new rate more than this percent away from the one the card stood at (today's, else the
    /// latest before today) must be confirmed - a backstop against a mis-keyed digit.</summary>
    private const decimal BigChangePercent = 20m;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ---- rates ---------------------------------------------------------------------------------

    /// <summary>The rate card for a day (today when no date is given), with the karats the picker offers.</summary>
    public async Task<Result<GoldRatesDto>> RatesAsync(DateOnly? date, CancellationToken ct)
    {
        var day = date ?? await TodayAsync(ct);
        var rates = await db.GoldRates.AsNoTracking()
            .Where(r => r.Date == day)
            .OrderBy(r => r.Karat)
            .Select(r => new GoldRateDto(r.Id, r.Date, r.Karat, r.SellPerVori, r.BuyPerVori, r.SetAtUtc))
            .ToListAsync(ct);

        // The picker offers the default karats plus every karat the card has ever carried, so a karat
        // not priced yet still gets a chip. Compared without case, so "18k" and "18K" are one chip.
        var known = await db.GoldRates.AsNoTracking().Select(r => r.Karat).Distinct().ToListAsync(ct);
        var karats = GoldKarats.Default.Concat(known).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return Result.Success(new GoldRatesDto(day, rates, karats));
    }

    /// <summary>The owner sets what a karat SELLS for and what it BUYS for per vori. Today's only: a second
    /// change the same day overwrites today's row, and every change is kept in the trail. "Today" is the
    /// business's day, not the server's.</summary>
    public async Task<Result<GoldRatesDto>> SetRateAsync(SetGoldRate input, CancellationToken ct)
    {
        var karat = GoldKarats.Clean(input?.Karat);
        // A karat that is empty after cleaning, or over 30 characters, is refused.
        if (karat.Length is 0 or > 30)
            return Error.Validation("Name the karat (up to 30 characters).");
        if (input!.SellPerVori <= 0 || input.BuyPerVori <= 0)
            return Error.Validation("Both the sell and the buy rate per vori must be above zero.");
        if (input.SellPerVori > 100_000_000 || input.BuyPerVori > 100_000_000)
            return Error.Validation("That rate is too large to be a price per vori.");
        var today = await TodayAsync(ct);

        if (input.Date.HasValue && input.Date.Value != today)
            return Error.Validation("A rate can only be set for today.");

        // Stored and compared at the card's own 4-dp precision.
        var sell = Math.Round(input.SellPerVori, 4, MidpointRounding.AwayFromZero);
        var buy = Math.Round(input.BuyPerVori, 4, MidpointRounding.AwayFromZero);
        // Sell may equal buy, but sell may never be below buy. This is checked after rounding to 4
        // places.
        if (sell < buy)
            return Error.Validation($"The sell rate ({sell:#,##0.##}) can't be below the buy rate ({buy:#,##0.##}). Check the two figures.");

        var outcome = await UnitOfWork.InTransactionAsync(db, async token =>
        {
            // One rate change at a time per business, so the big-change check reads what another caller
            // has just written.
            await UnitOfWork.LockDocumentAsync(db, "gold-rate", db.CurrentBusinessId, token);

            var key = GoldKarats.Key(karat);
            // The karat is matched lower-cased with spaces removed, the same shape GoldKarats.Key
            // gives. That way "22 K" and "22k" find the same row.
            var existing = await db.GoldRates.FirstOrDefaultAsync(
                r => r.Date == today && r.Karat.ToLower().Replace(" ", "") == key, token);

            // What the card stood at: today's own row, else the last.
            var was = existing != null
                ? new RateFigures(existing.SellPerVori, existing.BuyPerVori)
                : (await db.GoldRates.AsNoTracking()
                    .Where(r => r.Date < today && r.Karat.ToLower().Replace(" ", "") == key)
                    .OrderByDescending(r => r.Date)
                    .Select(r => new RateFigures(r.SellPerVori, r.BuyPerVori))
                    .FirstOrDefaultAsync(token));
            // With no earlier rate, the change is never counted as big. OffByMoreThan also returns
            // false when the old figure is zero.
            var big = was is not null
                && (OffByMoreThan(was.Sell, sell, BigChangePercent) || OffByMoreThan(was.Buy, buy, BigChangePercent));
            if (big && !input.ConfirmBigChange)
                return Result.Failure(Error.NeedsConfirmation(
                    $"{karat} would go from {was!.Sell:#,##0.##} / {was.Buy:#,##0.##} to {sell:#,##0.##} / {buy:#,##0.##} (sell / buy), " +
                    $"more than {BigChangePercent}% from the last rate. Confirm it is right.",
                    new Dictionary<string, object?>
                    {
                        ["code"] = "gold_rate.confirm",
                        ["karat"] = karat, ["oldSell"] = was.Sell, ["oldBuy"] = was.Buy, ["sell"] = sell, ["buy"] = buy,
                    }));

            if (existing == null)
            {
                existing = new GoldRate { Date = today, Karat = karat };
                db.GoldRates.Add(existing);
            }

            // Every change is written to the trail, including an overwrite on the same day.
            // BigChangeConfirmed is only true when the change was big and the caller confirmed it.
            db.GoldRateChanges.Add(new GoldRateChange
            {
                Date = today, Karat = karat,
                OldSellPerVori = was?.Sell, OldBuyPerVori = was?.Buy,
                NewSellPerVori = sell, NewBuyPerVori = buy,
                BigChangeConfirmed = big,
            });

            existing.SellPerVori = sell;
            existing.BuyPerVori = buy;
            existing.SetAtUtc = DateTimeOffset.UtcNow;

            return await ConcurrencySafeSave.SaveGuardedAsync(
                db, "Someone else just changed this rate. Please look again and set it once more.", token);
        }, ct);

        // The card is read again after the commit, so the caller sees the saved figures.
        return outcome.IsFailure ? outcome.Error : await RatesAsync(today, ct);
    }

    /// <summary>Whether the new figure is off from the old one by more than the given percent.</summary>
    private static bool OffByMoreThan(decimal was, decimal now, decimal percent) =>
        was > 0 && Math.Abs(now - was) > was * percent / 100m;

    private sealed record RateFigures(decimal Sell, decimal Buy);

    // ---- products ------------------------------------------------------------------------------

    private static GoldProductDto ToDto(Product p) => new(
        p.Id, p.Name, p.Sku, p.IsGold, p.GoldKarat, p.MakingType, p.MakingValue, p.IsSerialTracked, p.BaseUnitId);

    /// <summary>The gold items - or, with a search, the whole catalogue to turn one on.</summary>
    public async Task<Result<IReadOnlyList<GoldProductDto>>> ProductsAsync(string? search, CancellationToken ct)
    {
        // The old-gold items are always left out, whether or not there is a search. The lists are
        // limited to 50, gold items first.
        var q = db.Products.AsNoTracking()
            .Where(p => !p.IsService && !p.Sku.StartsWith(OldGoldSkuPrefix));

        if (string.IsNullOrWhiteSpace(search))
        {
            q = q.Where(p => p.IsGold);
        }
        else
        {
            // A gold item is found by its name or by its SKU.
            foreach (var pat in SearchTerms.Patterns(search))
                q = q.Where(p => EF.Functions.ILike(p.Name, pat, "\\") || EF.Functions.ILike(p.Sku, pat, "\\"));
        }

        var items = await q
            .OrderByDescending(p => p.IsGold)
            .ThenBy(p => p.Name)
            .Take(50)
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<GoldProductDto>>(items.Select(ToDto).ToList());
    }

    /// <summary>The owner switches an item's gold details on (or off). Switching off keeps the karat and
    /// the making, so they are still there the day it is on again.</summary>
    public async Task<Result<GoldProductDto>> SetProductAsync(Guid productId, SetGoldProduct input, CancellationToken ct)
    {
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId, ct);
        if (p is null)
            return Error.NotFound("Item not found.");
        if (p.IsService)
            return Error.Validation("Only a stocked item can be a gold item.");
        // The prefix is compared ordinally here. In the SQL of ProductsAsync, StartsWith is
        // matched by the database.
        if (p.Sku.StartsWith(OldGoldSkuPrefix, StringComparison.Ordinal))
            return Error.Validation("Old gold items are kept by the system.");

        if (!input.IsGold)
        {
            p.IsGold = false;                                // karat and making kept
            await db.SaveChangesAsync(ct);
            return Result.Success(ToDto(p));
        }

        var karat = GoldKarats.Clean(input.Karat);
        if (karat.Length is 0 or > 30)
            return Error.Validation("Name the karat of this item (22K, 21K, 18K, Traditional, Silver).");

        if (MakingCheck(input.MakingType, input.MakingValue) is { } bad) return bad;

        if (!p.IsSerialTracked)
        {
            var unit = await db.Units.AsNoTracking()
                .Where(u => u.Id == p.BaseUnitId)
                .Select(u => u.Symbol)
                .FirstOrDefaultAsync(ct);
            // An item sold by weight must be stocked in vori, because it is priced at rates per
            // vori. A tagged piece carries its own weight in roti.
            if (!string.Equals(unit, "vori", StringComparison.OrdinalIgnoreCase))
                return Error.Validation("A gold item sold by weight needs Vori (ভরি) as its stock unit. A tagged piece (serial tracked) can use any unit.");
        }

        p.IsGold = true;
        p.GoldKarat = karat;
        p.MakingType = input.MakingType;
        // When there is no making type, the stored making value is 0.
        p.MakingValue = input.MakingType is null ? 0m : Math.Round(input.MakingValue, 4, MidpointRounding.AwayFromZero);

        await db.SaveChangesAsync(ct);
        return Result.Success(ToDto(p));
    }

    /// <summary>A making charge must be a figure the shop could have meant: not negative, up to
    /// Tk 1,000,000,000 and, when it is a percent, not over 100%.</summary>
    private static Error? MakingCheck(Domain.Enums.MakingType? type, decimal? value)
    {
        if (type is null) return null;
        if (!Enum.IsDefined(type.Value)) return Error.Validation("Unknown making charge type.");
        if (value is null || value.Value < 0) return Error.Validation("The making charge can't be negative.");
        if (value > 1_000_000_000m) return Error.Validation("That making charge is too large.");
        if (type == Domain.Enums.MakingType.Percent && value > 100m) return Error.Validation("The making charge can't be more than 100%.");
        return null;
    }

    private static PieceDto ToPiece(ProductSerial s, string productName, string productKarat, Guid baseUnitId) => new(
        s.Id, s.ProductId, productName, s.Serial,
        s.WeightRoti, s.WeightRoti is { } r ? Vori.Format(r) : null, s.WeightRoti is { } r2 ? Vori.ToGrams(r2) : null,
        s.Karat ?? productKarat, s.MakingType, s.MakingValue, s.ExtraCharge, s.UnitCost, s.Status, baseUnitId);

    // ---- pieces --------------------------------------------------------------------------------

    /// <summary>The tagged pieces of a gold item, each with its own karat where it differs from the item's.</summary>
    public async Task<Result<IReadOnlyList<PieceDto>>> PiecesAsync(Guid productId, bool inStockOnly, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking()
            .Where(x => x.Id == productId && x.IsGold)
            .Select(x => new { x.Name, x.GoldKarat, x.BaseUnitId })
            .FirstOrDefaultAsync(ct);
        if (product is null)
            return Error.NotFound("Gold item not found.");

        var q = db.ProductSerials.AsNoTracking().Where(s => s.ProductId == productId);
        if (inStockOnly)
            q = q.Where(s => s.Status == SerialStatus.InStock);

        var items = await q.OrderBy(s => s.Serial).Take(500).ToListAsync(ct);
        return Result.Success<IReadOnlyList<PieceDto>>(items.Select(s => ToPiece(s, product.Name, product.GoldKarat, product.BaseUnitId)).ToList());
    }

    /// <summary>By tag number - the sell screen reads one on the shelf. Either of a piece's two tags finds it.</summary>
    public async Task<Result<PieceDto>> FindPieceAsync(string serial, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return Error.Validation("Scan or type the tag number.");
        // The tag is turned into its primary form, and the upper-cased stored tags are compared
        // with it.
        var key = SerialLedger.Primary(serial);

        var hit = await db.ProductSerials.AsNoTracking()
            .Join(db.Products.AsNoTracking(), s => s.ProductId, p => p.Id, (s, p) => new { s, p })
            .Where(x => x.p.IsGold && (x.s.Serial.ToUpper() == key || (x.s.Serial2 != null && x.s.Serial2.ToUpper() == key)))
            .OrderBy(x => x.s.Status)                        // a piece on the shelf before one already gone
            .Select(x => new { x.s, Name = x.p.Name, x.p.GoldKarat, x.p.BaseUnitId })
            .FirstOrDefaultAsync(ct);

        return hit is null
            ? Error.NotFound($"No gold piece is tagged {key}.")
            : Result.Success(ToPiece(hit.s, hit.Name, hit.GoldKarat, hit.BaseUnitId));
    }

    /// <summary>Re-tags a piece on the shelf: its weight, karat, making and stone / other charge.</summary>
    public async Task<Result<PieceDto>> SetPieceAsync(Guid serialId, SetPiece input, CancellationToken ct)
    {
        var s = await db.ProductSerials.FirstOrDefaultAsync(x => x.Id == serialId, ct);
        if (s is null)
            return Error.NotFound("Tag not found.");

        var product = await db.Products.AsNoTracking()
            .Where(x => x.Id == s.ProductId)
            .Select(x => new { x.Name, x.GoldKarat, x.IsGold, x.BaseUnitId })
            .FirstAsync(ct);

        if (!product.IsGold)
            return Error.Validation("Make the item a gold item first.");
        if (s.Status != SerialStatus.InStock)
            return Error.Conflict("Only a piece on the shelf can be re-tagged. This one has left it.");
        // The weight is in roti and is rounded to 3 places below.
        if (input.WeightRoti <= 0 || input.WeightRoti > 100_000)
            return Error.Validation("Enter the weight of the piece (above zero).");
        if (input.ExtraCharge is < 0 or > 1_000_000_000)
            return Error.Validation("The stone / other charge can't be negative.");
        var karat = GoldKarats.Clean(input.Karat);
        if (karat.Length > 30)
            return Error.Validation("Keep the karat under 30 characters.");
        if (MakingCheck(input.MakingType, input.MakingValue) is { } bad)
            return bad;

        s.WeightRoti = Math.Round(input.WeightRoti, 3, MidpointRounding.AwayFromZero);
        // The piece's karat is stored only when it differs from the item's karat. An empty karat,
        // or one matching the item, is stored as null so that the piece follows the item.
        s.Karat = karat.Length == 0 || string.Equals(karat, product.GoldKarat, StringComparison.OrdinalIgnoreCase) ? null : karat;
        s.MakingType = input.MakingType;
        // The making value is null when there is no making type. MakingCheck has already refused a
        // null value when there is a type.
        s.MakingValue = input.MakingType is null ? null : Math.Round(input.MakingValue.GetValueOrDefault(), 4, MidpointRounding.AwayFromZero);
        s.ExtraCharge = Math.Round(input.ExtraCharge, 2, MidpointRounding.AwayFromZero);

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(db, "This piece was changed by someone else. Look again and re-tag it.", ct);
        return saved.IsFailure ? saved.Error : Result.Success(ToPiece(s, product.Name, product.GoldKarat, product.BaseUnitId));
    }

    private async Task<DateOnly> TodayAsync(CancellationToken ct) => (await BusinessClock.TodayAsync(db, ct)).Item1;

    /// <summary>The owner's limits on old gold (Settings): the lowest and highest cut in percent, and the
    /// most one line may weigh, in roti. Unset, 0%, 20% and 50 vori.</summary>
    private async Task<(decimal MinCut, decimal MaxCut, decimal MaxRoti)> OldGoldLimitsAsync(CancellationToken ct)
    {
        var map = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.Key == "jewellery.oldGoldMinCut" || x.Key == "jewellery.oldGoldMaxCut" || x.Key == "jewellery.oldGoldMaxVori")
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        decimal Dec(string key, decimal fallback) =>
            decimal.TryParse(map.GetValueOrDefault(key), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        return (Dec("jewellery.oldGoldMinCut", 0m), Dec("jewellery.oldGoldMaxCut", 20m),
            Dec("jewellery.oldGoldMaxVori", 50m) * Vori.RotiPerVori);
    }

    // ---- taking old gold in the bill ---------------------------------------------------------------

    /// <summary>Values each line of old gold at its karat's BUY rate on the bill's date, less the cut,
    /// within the owner's limits on the cut and on the weight of one line.</summary>
    private async Task<Result<List<OldGoldLineDto>>> ValueOldGoldAsync(
        IReadOnlyList<OldGoldInput> input, DateOnly date, IReadOnlyList<GoldRateSeen>? seen, bool replay, CancellationToken ct)
    {
        // A bill can carry at most 30 old-gold lines. The limit is checked before any rate is
        // looked up.
        if (input.Count > 30)
            return Error.Validation("Up to 30 lines of old gold on one bill.");

        var today = await TodayAsync(ct);
        var (minCut, maxCut, maxRoti) = await OldGoldLimitsAsync(ct);
        var rates = new Dictionary<string, GoldRateInfo>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<OldGoldLineDto>();

        foreach (var l in input)
        {
            var karat = GoldKarats.Clean(l.Karat);
            if (karat.Length is 0 or > 30)
                return Error.Validation("Name the karat of the old gold.");
            if (l.WeightRoti <= 0 || l.WeightRoti > 100_000)
                return Error.Validation($"Enter the weight of the old {karat} gold.");
            // maxRoti is in roti; dividing by 96 turns it into vori for the message. For example,
            // a limit of 480 roti shows as 5 vori.
            if (l.WeightRoti > maxRoti)
                return Error.Validation($"{Vori.Format(l.WeightRoti)} of old {karat} gold on one line is more than the {maxRoti / 96m:0.###} vori allowed. Split it, or ask the owner to raise the limit in Settings.");
            if (l.CutPercent < minCut || l.CutPercent > maxCut)
                return Error.Validation($"The cut on old gold must be from {minCut:0.##}% to {maxCut:0.##}% (set in Settings). {l.CutPercent:0.##}% is outside it.");
            if (l.Note is { Length: > 200 })
                return Error.Validation("Keep a note on old gold under 200 characters.");

            if (!rates.TryGetValue(karat, out var rate))
            {
                // Rates are looked up once per karat on a bill (the cache ignores case). The last
                // argument says whether the bill is dated today.
                var found = await GoldPricing.RateAsync(db, date, karat, ct, date == today);
                if (found.IsFailure)
                    return found.Error;
                // A stale check is made once per karat, against the rates the screen saw when the
                // bill was priced. A replayed sync is passed through as replay so it can be judged
                // differently from a live tap.
                if (GoldPricing.CheckSeen(seen, found.Value, date, true, replay) is { } stale)
                    return stale;
                rates[karat] = rate = found.Value;
            }

            var roti = Math.Round(l.WeightRoti, 3, MidpointRounding.AwayFromZero);
            var atRate = Vori.ValueOf(roti, rate.BuyPerVori);
            var value = GoldMath.OldGoldValue(roti, rate.BuyPerVori, l.CutPercent);
            // A cut at or near 100% leaves the line worth nothing. Such a line is refused, because
            // it would make a zero-cost purchase line.
            if (value <= 0)
                return Error.Validation($"The old {karat} gold is worth nothing at the buy rate.");

            lines.Add(new OldGoldLineDto(rate.Karat, roti, Vori.ToGrams(roti), l.CutPercent, rate.BuyPerVori, atRate, value,
                string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim()));
        }

        return Result.Success(lines);
    }

    /// <summary>What the old gold on a bill comes to today, before the bill is sent.</summary>
    public async Task<Result<OldGoldQuote>> QuoteOldGoldAsync(IReadOnlyList<OldGoldInput> input, CancellationToken ct)
    {
        // Nothing taken - the common case.
        if (input is null || input.Count == 0)
            return Result.Success(new OldGoldQuote(Array.Empty<OldGoldLineDto>(), 0m));

        var valued = await ValueOldGoldAsync(input, await TodayAsync(ct), null, false, ct);
        return valued.IsFailure
            ? valued.Error
            : Result.Success(new OldGoldQuote(valued.Value, valued.Value.Sum(x => x.Value)));
    }

    /// <summary>The price of one gold line at today's sell rate: a tagged piece by its serial, else a typed
    /// weight. The line's making, else the piece's, else the item's.</summary>
    public async Task<Result<GoldPrice>> QuoteAsync(GoldQuoteInput input, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == input.ProductId && p.IsGold, ct);
        if (product is null)
            return Error.NotFound("Gold item not found.");

        ProductSerial? piece = null;
        if (!string.IsNullOrWhiteSpace(input.Serial))
        {
            piece = await GoldPricing.PieceAsync(db, product.Id, input.Serial, ct);
            if (piece is null)
                return Error.NotFound($"{product.Name} ({input.Serial}) is not a piece you track.");
        }

        var roti = input.WeightRoti ?? piece?.WeightRoti ?? 0m;
        if (roti <= 0 || roti > 100_000)
            return Error.Validation("Enter the weight of the piece (above zero).");
        if (MakingCheck(input.MakingType, input.MakingValue) is { } bad)
            return bad;

        var making = GoldPricing.Making(input.MakingType, input.MakingValue, piece, product);
        if (making.IsFailure)
            return making.Error;
        var rate = await GoldPricing.RateAsync(db, await TodayAsync(ct), piece?.Karat ?? product.GoldKarat, ct, true);
        if (rate.IsFailure)
            return rate.Error;

        return Result.Success(GoldMath.Price(Math.Round(roti, 3, MidpointRounding.AwayFromZero), rate.Value.SellPerVori,
            making.Value.Type, making.Value.Value, piece?.ExtraCharge ?? 0m));
    }

    /// <summary>Gold sold and old gold bought in a date range, per karat.</summary>
    public async Task<Result<JewelleryDayReport>> ReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        if (to < from)
            return Error.Validation("The end date is before the start date.");

        var sold = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Cancelled)
            .SelectMany(i => i.Lines)
            .Where(l => l.GoldWeightRoti != null)
            .GroupBy(l => l.GoldKarat ?? "")
            .Select(g => new
            {
                Karat = g.Key,
                Roti = g.Sum(l => l.GoldWeightRoti ?? 0m),
                Gold = g.Sum(l => l.GoldValue),
                Making = g.Sum(l => l.MakingAmount),
                Extra = g.Sum(l => l.ExtraCharge),
                Revenue = g.Sum(l => l.LineTotal),
            })
            .OrderBy(x => x.Karat)
            .ToListAsync(ct);

        // The old gold is the system-kept old-gold items bought in the range; the tail of the item's
        // name is its karat.
        var bought = await db.Purchases.AsNoTracking()
            .Where(p => p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Cancelled)
            .SelectMany(p => p.Lines)
            .Join(db.Products.AsNoTracking().Where(x => x.Sku.StartsWith(OldGoldSkuPrefix)),
                l => l.ProductId, x => x.Id, (l, x) => new { x.Name, l.Qty, l.LineTotal })
            .GroupBy(x => x.Name)
            .Select(g => new { Name = g.Key, Roti = g.Sum(x => x.Qty), Value = g.Sum(x => x.LineTotal) })
            .OrderBy(x => x.Name)
            .ToListAsync(ct);

        return Result.Success(new JewelleryDayReport(from, to,
            sold.Select(x => new GoldSoldRow(x.Karat, x.Roti, Vori.Format(x.Roti), Vori.ToGrams(x.Roti),
                x.Gold, x.Making, x.Extra, x.Revenue)).ToList(),
            bought.Select(x => new OldGoldBoughtRow(
                x.Name.StartsWith(OldGoldNamePrefix) ? x.Name[OldGoldNamePrefix.Length..] : x.Name,
                x.Roti, Vori.Format(x.Roti), Vori.ToGrams(x.Roti), x.Value)).ToList()));
    }

    /// <summary>A jewellery bill: the sale, and when the customer hands in old gold, the old-gold purchase
    /// set against it. Idempotent on the bill's own reference and retried on a race.</summary>
    public Task<Result<JewelleryBillResult>> SellAsync(JewelleryBillInput input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(db, token =>
            Idempotency.IdempotentAsync<JewelleryBillResult>(db, input?.ClientRef, BillOperation, t => SellCoreAsync(input!, t), token),
            ct, 3);

    private async Task<Result<JewelleryBillResult>> SellCoreAsync(JewelleryBillInput input, CancellationToken ct)
    {
        // The empty Guid is refused, because every bill without a reference would otherwise share
        // one idempotency key.
        if (input.ClientRef == Guid.Empty)
            return Error.Validation("A jewellery bill needs its own reference, so a retry can never post it twice.");
        if (input.Sale is null)
            return Error.Validation("Send the bill.");

        var oldGold = input.OldGold ?? Array.Empty<OldGoldInput>();
        // The sale carries the bill's ClientRef, and so does the purchase further down, so both
        // documents answer to the same retry key.
        var sale = input.Sale with { ClientRef = input.ClientRef };

        // With no old gold, the bill is a plain sale. It needs no named customer and no special
        // permission.
        if (oldGold.Count == 0)
        {
            var plain = await sales.CreateAsync(sale, ct);
            if (plain.IsFailure)
                return plain.Error;
            return Result.Success(new JewelleryBillResult(plain.Value, null, null, 0m, 0m,
                plain.Value.GrandTotal - plain.Value.PaidAmount, Array.Empty<OldGoldLineDto>(), 0m));
        }

        if (sale.PartyId is not { } partyId)
            return Error.Validation("Old gold is taken from a named customer. Choose the customer first.");

        var party = await db.Parties.AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => new { p.IsSystemWalkIn })
            .FirstOrDefaultAsync(ct);
        if (party is null)
            return Error.Validation("Customer not found.");
        if (party.IsSystemWalkIn)
            return Error.Validation("Old gold is taken from a named customer, not the walk-in counter.");
        // An EMI sale and a bill that collects older dues are both turned away when old gold is
        // taken. Each of them would also change the credit and the balance that the set-off
        // depends on.
        if (sale.EmiMonths.HasValue)
            return Error.Validation("An EMI sale can't take old gold. Sell it in cash, or take the old gold on a separate bill.");
        if (sale.SettleOutstanding > 0)
            return Error.Validation("Old gold can't be combined with collecting the customer's older dues on the same bill.");
        if (!await GoldPricing.MayAsync(db, user, permissions, "Jewellery.OldGold", ct))
            return Error.Forbidden("Taking old gold from a customer needs the owner, a manager or a jeweller. Ask one of them to take it.");

        var valued = await ValueOldGoldAsync(oldGold, sale.Date, sale.GoldRates, sale.IsReplay, ct);
        if (valued.IsFailure)
            return valued.Error;

        var balanceBefore = await db.Parties.AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => p.Balance)
            .SingleAsync(ct);

        var oldGoldLines = valued.Value;
        var oldGoldTotal = oldGoldLines.Sum(l => l.Value);

        // One purchase line per karat, under the system-kept old-gold item of that karat. The unit cost is
        // rounded up to 4 places and the overshoot taken off the line, so the line comes to the quoted value.
        var purchaseLines = new List<PurchaseLineInput>();
        // Lines are merged into one purchase line per karat, without regard to case. The group key
        // is the karat as the rate card spells it.
        foreach (var group in oldGoldLines.GroupBy(l => l.Karat, StringComparer.OrdinalIgnoreCase))
        {
            var (itemId, unitId) = await EnsureOldGoldItemAsync(group.Key, ct);
            var roti = group.Sum(l => l.WeightRoti);
            var value = group.Sum(l => l.Value);
            // The per-roti cost is rounded up, never down, so roti × unitCost is never below the
            // quoted value. Example: 4.5 roti worth 1000 gives 222.2222… per roti, rounded up to
            // 222.2223; 4.5 × 222.2223 = 1000.00035, so 0.0004 is taken off the line as its
            // discount.
            var unitCost = Math.Ceiling(value / roti * 10000m) / 10000m;
            // The overshoot is never negative because the unit cost above was rounded up. It is
            // rounded to the same 4 places as the cost.
            var overshoot = Math.Round(roti * unitCost - value, 4, MidpointRounding.AwayFromZero);
            purchaseLines.Add(new PurchaseLineInput(itemId, null, unitId, null, null, null, roti, unitCost, overshoot, 0m, 0m,
                null, null, null, null, null, null, null));
        }

        var bought = await purchases.CreateAsync(new CreatePurchase(
            partyId, sale.WarehouseId, sale.Date, SaleType.Credit, purchaseLines, null, Array.Empty<SalesPaymentInput>(),
            "Old gold taken on a jewellery bill", 0m, 0m, null, 0m, 0m, 0m, null, input.ClientRef, 0m,
            null, null, null, null, null, null), ct);
        if (bought.IsFailure)
            return bought.Error;

        var purchaseId = bought.Value.Id;
        // The purchase service works out its own total from the lines. A gap of more than half a
        // paisa from the quote fails the whole bill, and the surrounding transaction keeps the
        // purchase from being saved.
        if (Math.Abs(bought.Value.GrandTotal - oldGoldTotal) > 0.005m)
            return Error.Conflict($"The old gold came to {bought.Value.GrandTotal:0.##}, not the {oldGoldTotal:0.##} quoted. Nothing was saved.");

        // The sale is told to take the old-gold value as credit, clamped to what the bill can
        // absorb. The invoice's CreditApplied, read back below, is what was actually taken, and it
        // may be less than the old-gold total.
        var sold = await sales.CreateAsync(sale with { ClampCredit = true, CreditApplied = oldGoldTotal }, ct);
        if (sold.IsFailure)
            return sold.Error;

        var invoice = await db.SalesInvoices.FirstAsync(i => i.Id == sold.Value.Id, ct);
        var purchase = await db.Purchases.FirstAsync(p => p.Id == purchaseId, ct);

        // The part of the old gold the bill took as credit is set against it: what the shop owes the
        // customer for the gold comes off what the customer owes for the bill.
        var contra = Math.Round(Math.Min(oldGoldTotal, invoice.CreditApplied), 2, MidpointRounding.AwayFromZero);
        if (contra > 0.005m)
        {
            var receivable = await journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
            var payable = await journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct);
            // The set-off is a voucher of its own, keyed (OldGoldContra, purchase id) so it never meets
            // the purchase's own voucher. Cancelling reverses it by the same key.
            var posted = await journal.PostAsync(invoice.Date, JournalSource.Manual, AllocationTargetType.OldGoldContra, purchaseId,
                $"Old gold set against {invoice.Number}",
                [
                    new JournalLineInput(payable, contra, 0m, partyId, "Old gold set against the bill"),
                    new JournalLineInput(receivable, 0m, contra, partyId, "Old gold set against the bill"),
                ], ct);
            if (posted.IsFailure)
                return posted.Error;

            // ReturnSettled carries the set-off on the purchase so that its status shows that much
            // of it as settled. Cancelling takes the same amount back off.
            purchase.ReturnSettled = contra;
            purchase.RecomputeStatus();
        }

        invoice.OldGoldPurchaseId = purchaseId;
        invoice.OldGoldTotal = oldGoldTotal;
        invoice.OldGoldContra = contra;
        invoice.OldGoldJson = JsonSerializer.Serialize(oldGoldLines, Json);

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(
            db, "The bill was changed by someone else while it was being recorded. Nothing was saved; try again.", ct);
        if (saved.IsFailure)
            return saved.Error;

        var bill = await sales.GetAsync(invoice.Id, ct);
        if (bill.IsFailure)
            return bill.Error;

        // The set-off is not counted in PaidAmount, so it is taken off again here. The due amount
        // is floored at zero.
        var due = Math.Max(0m, bill.Value.GrandTotal - bill.Value.PaidAmount - contra);
        return Result.Success(new JewelleryBillResult(bill.Value, purchaseId, bought.Value.Number, oldGoldTotal, contra, due,
            oldGoldLines, Math.Max(0m, balanceBefore)));
    }

    /// <summary>The system-kept old-gold item of a karat, made (with the roti unit and the old-gold
    /// category) the first time that karat is taken.</summary>
    private async Task<(Guid ProductId, Guid UnitId)> EnsureOldGoldItemAsync(string karat, CancellationToken ct)
    {
        // The SKU is upper-cased, so "22k" and "22K" share one item. The name keeps the spelling
        // that was passed in.
        var sku = OldGoldSkuPrefix + karat.ToUpperInvariant();
        var existing = await db.Products
            .Where(p => p.Sku == sku)
            .Select(p => new { p.Id, p.BaseUnitId })
            .FirstOrDefaultAsync(ct);
        if (existing is not null)
            return (existing.Id, existing.BaseUnitId);

        // The roti unit and the "Old gold" category are found without regard to case, or made the
        // first time they are needed. They are saved together with the product.
        var unit = await db.Units.FirstOrDefaultAsync(u => u.Symbol.ToLower() == "roti", ct);
        if (unit is null)
        {
            unit = new Unit { Name = "Roti (রতি)", Symbol = "roti", Kind = UnitKind.Weight };
            db.Units.Add(unit);
        }

        var category = await db.Categories.FirstOrDefaultAsync(c => c.Name.ToUpper() == "OLD GOLD", ct);
        if (category is null)
        {
            category = new Category { Name = "Old gold", IsActive = true };
            db.Categories.Add(category);
        }

        var product = new Product
        {
            Name = OldGoldNamePrefix + karat,
            Sku = sku,
            CategoryId = category.Id,
            BaseUnitId = unit.Id,
            Description = "Old gold taken from customers (weight in roti). Kept by the system.",
            IsActive = true,
        };
        db.Products.Add(product);
        // The product is saved at once so its id can be used on the purchase line. Inside the
        // bill's transaction, it goes away again if the bill fails.
        await db.SaveChangesAsync(ct);
        return (product.Id, unit.Id);
    }

    /// <summary>Cancels a jewellery bill, and with it the old gold taken on it.</summary>
    public Task<Result> CancelBillAsync(Guid invoiceId, CancelDocument? input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelCoreAsync(invoiceId, input ?? new CancelDocument(null), token), ct);

    private async Task<Result> CancelCoreAsync(Guid invoiceId, CancelDocument input, CancellationToken ct)
    {
        var bill = new CancelDocument(input.Reason) { FromJewellery = true };
        // The invoice is locked before it is read, so two cancels of one bill run one after the
        // other and the second one sees the Cancelled status.
        await UnitOfWork.LockDocumentAsync(db, "sales-invoice", invoiceId, ct);

        var inv = await db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (inv is null)
            return Result.Failure(Error.NotFound("Invoice not found."));
        // A bill that took no old gold is cancelled by the sales service on its own, and the
        // already-cancelled check is left to it.
        if (inv.OldGoldPurchaseId is not { } purchaseId)
            return await sales.CancelAsync(invoiceId, bill, ct);
        if (inv.Status == DocumentStatus.Cancelled)
            return Result.Failure(Error.Conflict("This invoice is already cancelled."));

        var purchase = await db.Purchases.FirstOrDefaultAsync(p => p.Id == purchaseId, ct);
        if (purchase is null)
            return Result.Failure(Error.Conflict("The old-gold purchase of this bill is missing."));

        // Undo the set-off first, so the bill and the purchase each cancel on their own figures.
        if (inv.OldGoldContra > 0.005m)
        {
            // The reversal is dated by the books-lock rule. It starts from the invoice date, with
            // today passed in as well.
            var reversalDate = await BooksLock.ReversalDateAsync(db, inv.BusinessId, inv.Date, await TodayAsync(ct), ct);
            var reversed = await journal.ReverseAsync(AllocationTargetType.OldGoldContra, purchaseId, reversalDate,
                $"Old gold set against {inv.Number} undone", null, ct);
            if (reversed.IsFailure)
                return reversed;

            // The set-off comes off ReturnSettled, floored at zero, before the purchase is
            // cancelled.
            purchase.ReturnSettled = Math.Max(0m, purchase.ReturnSettled - inv.OldGoldContra);
            purchase.RecomputeStatus();
            await db.SaveChangesAsync(ct);
        }

        var cancelled = await sales.CancelAsync(invoiceId, bill, ct);
        if (cancelled.IsFailure)
            return cancelled;

        // The purchase is cancelled last. If that fails, the error is wrapped, keeping its kind
        // and data, and the whole transaction rolls back, so the bill cancel and the reversal are
        // undone with it.
        var undone = await purchases.CancelAsync(purchaseId, bill, ct);
        return undone.IsFailure
            ? Result.Failure(new Error(undone.Error.Kind,
                $"Bill {inv.Number} can't be cancelled: its old gold can't be undone ({undone.Error.Message}) Nothing was changed.",
                undone.Error.Data))
            : undone;
    }
}
