using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Entities.Identity;

/// <summary>
/// Vehicle aggregate root — fiziksel araç entity'si.
///
/// Driver-vehicle ilişkisi ayrı bir tabloda (VehicleDriverAssignment).
///
/// LicensePlate uniqueness: soft-delete aware partial unique index DB seviyesinde
/// (DB-side `IX_Vehicles_LicensePlate` with `IsDeleted = FALSE` filter).
///
/// DefaultDriverUserId ("Ön Tanımlı Driver") = aracın operasyonel olarak bu araçla çalışan
/// driver'ı.
/// </summary>
public sealed class Vehicle : AuditableEntity
{
    [Required]
    public string LicensePlate { get; set; } = default!;

    public string? Description { get; set; }

    /// <summary>
    /// The current driver as read by GetVehicleCurrentDriver. Both the assign and unassign handlers
    /// write it.
    /// </summary>
    public Guid? DefaultDriverUserId { get; set; }
}
