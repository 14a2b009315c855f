using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>One gold rate row.</summary>
public sealed record GoldRateDto(
    Guid Id,
    DateOnly Date,
    string Karat,
    decimal SellPerVori,
    decimal BuyPerVori,
    DateTimeOffset SetAtUtc);

/// <summary>Set (or revise) a day's rate.</summary>
public sealed record SetGoldRate(
    string Karat,
    decimal SellPerVori,
    decimal BuyPerVori,
    DateOnly? Date = null,
    bool ConfirmBigChange = false);

/// <summary>Rates payload: the day's rates plus the supported karats.</summary>
public sealed record GoldRatesDto(
    DateOnly Date,
    IReadOnlyList<GoldRateDto> Rates,
    IReadOnlyList<string> Karats);
