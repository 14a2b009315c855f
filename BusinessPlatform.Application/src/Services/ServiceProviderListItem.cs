namespace BusinessPlatform.Application.Services;

/// <summary>
/// One service-provider row for lists and pick-lists.
/// </summary>
public sealed record ServiceProviderListItem(
    Guid Id, string Code, string Name, string? Designation,
    string? Phone, decimal DefaultCommissionPercent, bool IsActive,
    string? PhotoUrl = null, decimal? DefaultFee = null, bool IsReferrer = false);
