using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

/// <summary>Adds a bookable resource.</summary>
/// <param name="Name">The full name.</param>
/// <param name="Type">The kind of resource it is.</param>
/// <param name="Code">An optional short code such as Court A or Chair 3.</param>
/// <param name="Capacity">How many bookings it holds at once.</param>
/// <param name="Rate">The resource's rate.</param>
/// <param name="IsActive">Whether it can be booked.</param>
public sealed record SaveResource(
    string Name,
    ResourceType Type,
    string? Code = null,
    int Capacity = 1,
    decimal Rate = 0m,
    bool IsActive = true);
