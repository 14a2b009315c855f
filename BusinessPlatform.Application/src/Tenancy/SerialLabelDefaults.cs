using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>The names the double serial box carries for each shop — an
/// electronics shop reads IMEI / IMEI 2 and a motorcycle dealer reads
/// Chassis / Engine; every other type keeps Serial / Serial 2.</summary>
public static class SerialLabelDefaults
{
    public const string Plain = "Serial";
    public const string Plain2 = "Serial 2";

    /// <summary>
    /// A null type also falls through to the plain Serial / Serial 2 pair.
    /// </summary>
    public static (string Label, string Label2) For(BusinessType? type) => type switch
    {
        BusinessType.Electronics => ("IMEI", "IMEI 2"),
        BusinessType.MotorcycleAgency => ("Chassis", "Engine"),
        _ => (Plain, Plain2)
    };
}
