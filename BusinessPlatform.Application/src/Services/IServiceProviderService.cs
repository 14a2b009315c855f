namespace BusinessPlatform.Application.Services;

/// <summary>
/// DefaultFee stays null when no fee is set, distinct from a zero fee.
/// </summary>
public sealed record ServiceProviderDto(
    Guid Id, string Code, string Name, Guid? EmployeeId, string? Designation, string? Phone,
    decimal DefaultCommissionPercent, bool IsActive, string? PhotoUrl = null,
    decimal? DefaultFee = null, bool IsReferrer = false);

/// <summary>
/// Nullable IsReferrer, unlike the DTO's plain bool, lets a caller leave the referrer flag
/// unspecified; DefaultCommissionPercent defaults to 0 and IsActive to true.
/// </summary>
public sealed record SaveServiceProvider(
    string Name, string? Code = null, Guid? EmployeeId = null, string? Designation = null,
    string? Phone = null, decimal DefaultCommissionPercent = 0, bool IsActive = true,
    string? PhotoUrl = null, decimal? DefaultFee = null, bool? IsReferrer = null);

/// <summary>One per-category referrer (doctor) rate: % of INCOMING line subtotal that becomes
/// commission owed to the doctor who deflected the client. Null category = catch-all.</summary>
public sealed record ReferrerRuleInput(Guid? CategoryId, decimal Percent);

/// <summary>
/// CategoryName is nullable alongside CategoryId, matching the null-category catch-all rule of
/// ReferrerRuleInput.
/// </summary>
public sealed record ReferrerRuleDto(Guid? CategoryId, string? CategoryName, decimal Percent);

/// <summary>Standard consumable consumption rule: consuming <see cref="ProductId"/> (exact
/// <see cref="VariantId"/> when set, else the base product) reduces stock by <see cref="Qty"/> per unit sold.</summary>
public sealed record ServiceConsumableInput(Guid ProductId, Guid? VariantId, decimal Qty);
