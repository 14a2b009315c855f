using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Jewellery;

/// <summary>
/// A tenant's current trading prices for one gold <see cref="Karat"/> on one
/// <see cref="Date"/>, per bhori (11.6638 g) — one row per tenant + date +
/// karat.
/// <see cref="BuyPerVori"/> is the shop's buy-back price.
/// </summary>
public class GoldRate : TenantEntity
{
    /// <summary>Business date the rate applies to (tenant-local).</summary>
    public DateOnly Date { get; set; }

    /// <summary>Karat key: "21"|"18"|"14".</summary>
    public string Karat { get; set; } = null!;

    /// <summary>Sell price per bhori.</summary>
    public decimal SellPerVori { get; set; }

    /// <summary>Buy-back price per bhori.</summary>
    public decimal BuyPerVori { get; set; }

    /// <summary>When the rate was set.</summary>
    public DateTimeOffset SetAtUtc { get; set; }
}

/// <summary>
/// One row per gold-rate change — the audit log
/// (date/time | old | new | Δ). <see cref="OldSellPerVori"/> /
/// <see cref="OldBuyPerVori"/> are null on the first rate of a karat.
/// </summary>
public class GoldRateChange : TenantEntity
{
    /// <summary>
    /// One change row per rate edit; several may share a Date and Karat.
    /// </summary>
    public DateOnly Date { get; set; }
    /// <summary>
    /// Same karat keys as GoldRate: "21", "18" or "14".
    /// </summary>
    public string Karat { get; set; } = null!;
    /// <summary>
    /// Both old prices are null together on the first rate for a karat, so Δ cannot be computed for
    /// that row.
    /// </summary>
    public decimal? OldSellPerVori { get; set; }
    public decimal? OldBuyPerVori { get; set; }
    /// <summary>
    /// The new prices are always set; Δ is new minus old, e.g. 9500 − 9200 = 300.
    /// </summary>
    public decimal NewSellPerVori { get; set; }
    public decimal NewBuyPerVori { get; set; }

    /// <summary>The operator acknowledged a big price change.</summary>
    public bool BigChangeConfirmed { get; set; }
}
