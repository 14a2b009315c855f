using BusinessPlatform.Application.ManualPay;

namespace BusinessPlatform.Application.Hardware;

/// <summary>Display-oriented catalog row for a plan a hardware bundle may be tied to.</summary>
public sealed record HardwarePlanOptionDto(Guid Id, string Code, string Name);

/// <summary>The hardware storefront: products, bundles, settings and manual payment methods.</summary>
public sealed record HardwareStoreDto(
    IReadOnlyList<HardwareProductDto> Products,
    IReadOnlyList<HardwareBundleDto> Bundles,
    HardwareSettingsDto Settings,
    IReadOnlyList<ManualPayMethod> Methods);
