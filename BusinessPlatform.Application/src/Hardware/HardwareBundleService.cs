/*
 * Declares immutable records for hardware bundle data: a full bundle view with prices, plan fields
 * and items, plus a product-and-quantity input.
 */
using BusinessPlatform.Domain.Hardware;

namespace BusinessPlatform.Application.Hardware;

public sealed record HardwareBundleDto(
    Guid Id, string Kind, string Name, string NameBn, string Slug, string? Description, string? DescriptionBn,
    IReadOnlyList<string> Images, decimal Price, decimal ListPrice, decimal AdvanceAmount,
    bool IsActive, bool IsPublic, int SortOrder,
    string SoftwareKind, Guid? PlanId, string? PlanName, string BillingCycle,
    IReadOnlyList<HardwareBundleItemDto> Items, int Available);

/// <summary>
/// Quantity has no bound here, so zero or negative values pass through unchecked.
/// </summary>
public sealed record HardwareBundleItemInput(Guid ProductId, int Quantity);
