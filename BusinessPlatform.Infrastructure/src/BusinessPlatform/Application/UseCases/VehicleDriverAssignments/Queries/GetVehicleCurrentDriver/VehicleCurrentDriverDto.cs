namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Queries.GetVehicleCurrentDriver;

/// <summary>
/// Araç ve o aracı kullanan driver'ın özet bilgisi.
/// </summary>
public sealed class VehicleCurrentDriverDto
{
    /// <summary>
    /// Vehicle fields are always filled. The User fields are all null together when there is no
    /// driver.
    /// </summary>
    public Guid VehicleId { get; init; }
    public string VehicleLicensePlate { get; init; } = null!;
    public string? VehicleDescription { get; init; }

    // Driver bilgisi — araca driver atanmamışsa null.
    public Guid? UserId { get; init; }
    public string? UserFullName { get; init; }
    public string? UserPhoneNumber { get; init; }

    /// <summary>
    /// Her zaman true. Geriye dönük uyumluluk için korunur.
    /// </summary>
    public bool IsPrimary { get; init; }
}
