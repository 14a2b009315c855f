using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>Gold metadata summary for a product.</summary>
public sealed record GoldProductDto(
    Guid ProductId,
    string Name,
    string Sku,
    bool IsGold,
    string? Karat,
    MakingType? MakingType,
    decimal MakingValue,
    bool IsSerialTracked,
    Guid BaseUnitId);

/// <summary>Set / clear gold metadata for a Product.</summary>
public sealed record SetGoldProduct(
    bool IsGold,
    string? Karat,
    MakingType? MakingType,
    decimal MakingValue);
