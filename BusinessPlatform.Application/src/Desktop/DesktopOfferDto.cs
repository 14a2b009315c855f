namespace BusinessPlatform.Application.Desktop;

using BusinessPlatform.Application.Subscriptions;

/// <summary>
/// One licence plan as the desktop shop renders it: the Lifetime licence and its list price,
/// the yearly cloud-sync add-on, the device count, a mobile card at its own price, and a
/// Desktop + Mobile combo package.
/// </summary>
public sealed record DesktopOfferDto(
    string PlanCode,
    string PlanName,
    string Description,
    decimal LifetimePrice,
    decimal ListPrice,
    decimal CloudSyncYearlyPrice,
    int Devices,
    string CurrencyCode,
    decimal MobileLifetimePrice = 0m,
    decimal MobileListPrice = 0m,
    int MobileDevices = 1,
    decimal ComboLifetimePrice = 0m,
    decimal ComboListPrice = 0m,
    IReadOnlyList<LicenceOfferDto>? Offers = null);
