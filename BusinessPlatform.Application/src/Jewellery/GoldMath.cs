using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>
/// Independent gold pricing. Money is 2dp, round-half-away-from-zero. Pure, no I/O.
/// </summary>
public sealed record GoldPrice(
    decimal WeightRoti, decimal Grams, decimal RatePerVori, decimal GoldValue,
    MakingType MakingType, decimal MakingValue, decimal MakingAmount,
    decimal ExtraCharge, decimal LinePrice);

/// <summary>
/// Gold value comes from Vori.ValueOf, and making and extra charges are rounded to cents here, so
/// LinePrice is their plain sum.
/// </summary>
public static class GoldMath
{
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Price one line. <paramref name="makingValue"/> is the resolved, already-normalised making input.</summary>
    public static GoldPrice Price(decimal weightRoti, decimal sellPerVori,
                                  MakingType type, decimal makingValue, decimal extra)
    {
        decimal gold = Vori.ValueOf(weightRoti, sellPerVori);
        // Percent applies to the gold value. PerVori divides the weight by 96 before multiplying
        // by the rate. PerGram multiplies the weight by 0.1215 and the rate. Any other type is
        // a flat amount.
        decimal making = type switch
        {
            MakingType.Percent        => R2(gold * makingValue / 100m),
            MakingType.PerVori        => R2(weightRoti * makingValue / Vori.RotiPerVori),
            MakingType.PerGram        => R2(weightRoti * Vori.GramsPerRoti * makingValue),
            _                         => R2(makingValue),
        };
        // A negative extra charge is treated as zero, so it can never lower the line price.
        decimal addl = R2(Math.Max(0m, extra));
        return new GoldPrice(weightRoti, Vori.ToGrams(weightRoti), sellPerVori,
                             gold, type, makingValue, making, addl, gold + making + addl);
    }

    /// <summary>Buy a customer's old gold at a % cut: weight_roti × buyPerVori × (100−cut) ÷ 9,600  (= ÷100 ÷96).</summary>
    public static decimal OldGoldValue(decimal weightRoti, decimal buyPerVori, decimal cutPercent)
        => R2(weightRoti * buyPerVori * (100m - cutPercent) / 9600m);
}
