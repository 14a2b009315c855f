using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

/// <summary>A bookable resource — a court, a room, a barber's chair, a turn in the queue.</summary>
/// <param name="Id">The resource's id.</param>
/// <param name="Code">An optional short code such as Court A or Chair 3.</param>
/// <param name="Name">The full name.</param>
/// <param name="Type">The kind of resource it is.</param>
/// <param name="Capacity">How many bookings it holds at once.</param>
/// <param name="Rate">The resource's rate.</param>
/// <param name="IsActive">Whether it can be booked.</param>
public sealed record ResourceDto(
    Guid Id,
    string? Code,
    string Name,
    ResourceType Type,
    int Capacity,
    decimal Rate,
    bool IsActive);
