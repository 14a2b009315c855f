namespace BusinessPlatform.Application.Jewellery;

/// <summary>One day (or period) roll-up for the day book — sale lines and old-gold purchase lines.</summary>
public sealed record JewelleryDayReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<GoldSoldRow> Sold,
    IReadOnlyList<OldGoldBoughtRow> OldGold);

/// <summary>One gold line the shopkeeper weighs/keys — what the calculator takes and returns.</summary>
public sealed record GoldLineDto(
    decimal WeightRoti,
    string WeightText,
    decimal Grams,
    string Karat,
    decimal RatePerVori,
    decimal GoldValue,
    BusinessPlatform.Domain.Enums.MakingType MakingType,
    decimal MakingValue,
    decimal MakingAmount,
    decimal ExtraCharge);
