namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// Scale-printed barcode policy: whether it is enabled, the prefixes a read starts
/// with, the exact code length, the kind of value carried and its decimals.
/// </summary>
public sealed record ScaleBarcodeSettings(
    bool Enabled, string Prefixes, int CodeLength, string ValueKind, int ValueDecimals);

/// <summary>One consignment charge: its rate per unit and whether it is kept by the arat.</summary>
public sealed record ConsignmentChargeHead(
    string Id, string Name, decimal RatePerUnit, bool KeptByArat);

/// <summary>
/// One booked cost head with the side it applies to, its rate mode and its rate.
/// </summary>
public sealed record TradeCostHead(
    string Id, string Name, string Side, string Mode, decimal Rate);

/// <summary>The delivery vehicle. Only <paramref name="VehicleNo"/> is required;
/// driver and carrier are optional detail.</summary>
public sealed record DeliveryVehicle(
    string VehicleNo,
    string? DriverName = null,
    string? DriverPhone = null,
    string? Carrier = null);
