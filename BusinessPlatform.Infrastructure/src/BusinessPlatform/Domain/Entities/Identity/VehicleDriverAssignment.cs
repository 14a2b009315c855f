using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Entities.Identity;

/// <summary>
/// Driver-vehicle ataması — bir driver hangi vehicle ile çalışıyor.
/// </summary>
public sealed class VehicleDriverAssignment : AuditableEntity
{
    /// <summary>
    /// Required by the foreign key to Vehicles. A hard delete of the vehicle cascades to this row.
    /// </summary>
    public Guid VehicleId { get; set; }

    /// <summary>Vehicle'ı operatif olarak kullanan driver; atama kaldırıldığında null.</summary>
    public Guid? DriverUserId { get; set; }

    /// <summary>Atama başlangıç anı (UTC)</summary>
    public DateTime AssignedAtUtc { get; set; }
}
