using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>
/// DTO-уудын файл. Бүгд immutable.
///  - <see cref="PieceDto"/>     — нэг ширхэг эд зүйл
///  - <see cref="SetPiece"/>     — CALC SET-т нэг мөр
///  - <see cref="GoldQuoteInput"/>  — тооцооллын оролт
///  - <see cref="OldGoldInput"/>    — хуучин алт
/// </summary>
public sealed record PieceDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string Serial,
    decimal? WeightRoti,
    string? WeightText,
    decimal? Grams,
    string? Karat,
    MakingType? MakingType,
    decimal? MakingValue,
    decimal ExtraCharge,
    decimal? UnitCost,
    SerialStatus Status,
    Guid BaseUnitId);

/// <summary>
/// CALC SET-ийн ганц мөр.
/// Nullable Making — хэрэглэгч утгаа өөрөө оруулна.
/// </summary>
public sealed record SetPiece(
    decimal WeightRoti,
    string Karat,
    MakingType? MakingType,
    decimal? MakingValue,
    decimal ExtraCharge = 0m);

/// <summary>Үнэ бодох оролт.</summary>
public sealed record GoldQuoteInput(
    Guid ProductId,
    string? Serial = null,
    decimal? WeightRoti = null,
    MakingType? MakingType = null,
    decimal? MakingValue = null);

/// <summary>
/// Old gold traded in by the customer. Karat is a free string like the other records, and the shown
/// code puts no range on WeightRoti or CutPercent, so zero, negative or over-100 percentages pass
/// through unchecked. Note is optional and defaults to null.
/// </summary>
public sealed record OldGoldInput(string Karat, decimal WeightRoti, decimal CutPercent, string? Note = null);
