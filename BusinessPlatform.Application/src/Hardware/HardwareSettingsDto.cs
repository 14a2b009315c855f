namespace BusinessPlatform.Application.Hardware;

/// <summary>Delivery charges + payment-option toggles the online shop prices checkout with.</summary>
public sealed record HardwareSettingsDto(
    decimal DeliveryInsideDhaka,
    decimal DeliveryOutsideDhaka,
    bool CodEnabled,
    bool FullAdvanceEnabled,
    bool PartialAdvanceEnabled,
    decimal DefaultAdvance,
    string? ContactPhone);
