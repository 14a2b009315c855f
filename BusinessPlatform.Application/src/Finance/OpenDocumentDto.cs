/*
 * Holds one document's number, dates, totals, paid and outstanding amounts, with optional currency
 * details.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// The three currency fields default to null, so callers may omit them.
/// </summary>
public sealed record OpenDocumentDto(
    Guid Id,
    AllocationTargetType TargetType,
    string Number,
    DateOnly Date,
    DateOnly? DueDate,
    decimal GrandTotal,
    decimal PaidAmount,
    decimal Outstanding,
    string? Currency = null,
    decimal? ExchangeRate = null,
    decimal? ForeignOutstanding = null);
