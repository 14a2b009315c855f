/*
 * Record carrying one old-gold purchase line's karat, weight and value.
 */
namespace BusinessPlatform.Application.Jewellery;

public sealed record OldGoldBoughtRow(
    string Karat,
    decimal WeightRoti,
    string WeightText,
    decimal Grams,
    decimal Value);
