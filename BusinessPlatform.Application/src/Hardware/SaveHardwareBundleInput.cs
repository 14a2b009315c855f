namespace BusinessPlatform.Application.Hardware;

/// <summary>
/// The single operator save input for a hardware bundle
/// (<c>Kind = &quot;bundle&quot;</c>).
/// </summary>
public sealed record SaveHardwareBundleInput(
    string Kind,
    string Name,
    string? NameBn,
    string? Slug,
    string? Description,
    string? DescriptionBn,
    List<string>? Images,
    decimal Price,
    decimal ListPrice,
    decimal AdvanceAmount,
    bool IsActive,
    bool IsPublic,
    int SortOrder,
    string? SoftwareKind,
    Guid? PlanId,
    string? BillingCycle,
    List<HardwareBundleItemInput>? Items);
