namespace BusinessPlatform.Domain.Entities.Identity;

/// <summary>A courier user's standing vehicle, kept when a driver is moved off a vehicle.</summary>
public sealed class CourierAssignment : AuditableEntity
{
    public Guid CourierUserId { get; set; }
    public Guid? VehicleId { get; set; }
    public Guid? DefaultVehicleId { get; set; }
    public DateTime AssignedAtUtc { get; set; }
}
