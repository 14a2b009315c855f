/*
 * An immutable record pairing a Kind string and a name with sales and profit figures; the IDs,
 * margin, stock, quantity and share values may be null.
 */
using System;

namespace BusinessPlatform.Application.Planning;

public sealed record PlanSuggestionDto(
    string Kind,
    Guid? ProductId,
    Guid? CategoryId,
    string Name,
    decimal Sales,
    decimal Profit,
    decimal? MarginPercent,
    decimal? StockQty,
    decimal? DaysOfStock,
    decimal? SuggestedQty,
    decimal? StockValue,
    decimal? SharePercent);
