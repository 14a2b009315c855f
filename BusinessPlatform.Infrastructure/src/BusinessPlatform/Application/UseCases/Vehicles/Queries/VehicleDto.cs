namespace BusinessPlatform.Application.UseCases.Vehicles.Queries;

/// <summary>A vehicle as the list and by-id queries return it.</summary>
public sealed class VehicleDto
{
    public Guid Id { get; init; }
    public string LicensePlate { get; init; } = null!;
    public string? Description { get; init; }
    public bool IsActive { get; init; }
    public Guid? DefaultDriverUserId { get; init; }
    public DateTime CreatedAt { get; init; }
}
