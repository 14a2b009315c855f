namespace BusinessPlatform.Application.Desktop;

using BusinessPlatform.Application.ManualPay;

/// <summary>
/// The desktop shop page: the plans on offer and the manual payment methods accepted.
/// </summary>
public sealed record DesktopStoreDto(
    IReadOnlyList<DesktopOfferDto> Offers,
    IReadOnlyList<ManualPayMethod> Methods);
