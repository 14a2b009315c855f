/*
 * Two immutable records describe a customer review; the DTO holds a Guid Id plus the same thirteen
 * fields as the input, which carries no identifier.
 */
using System;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// As a positional record, two instances with equal field values compare equal.
/// </summary>
public sealed record CustomerReviewDto(
    Guid Id,
    string Source,
    string? CustomerName,
    string ShopName,
    string Quote,
    int? Rating,
    string? ImageUrl,
    int? ImageWidth,
    int? ImageHeight,
    string SourceUrl,
    DateOnly ReviewedOn,
    int SortOrder,
    bool HasPermission,
    bool IsPublished);

public sealed record UpsertCustomerReviewInput(
    string Source,
    string? CustomerName,
    string ShopName,
    string Quote,
    int? Rating,
    string? ImageUrl,
    int? ImageWidth,
    int? ImageHeight,
    string SourceUrl,
    DateOnly ReviewedOn,
    int SortOrder,
    bool HasPermission,
    bool IsPublished);
