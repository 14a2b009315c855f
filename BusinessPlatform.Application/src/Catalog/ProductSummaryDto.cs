/*
 * Defines an immutable record holding three integer counts.
 */
namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// As a record, two instances with equal counts compare equal.
/// </summary>
public sealed record ProductSummaryDto(int Count, int ActiveCount, int LowMargin);
