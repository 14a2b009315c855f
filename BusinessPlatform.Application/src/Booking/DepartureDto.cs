using BusinessPlatform.Domain;

namespace BusinessPlatform.Application.Booking;

/// <summary>One run's live cells — taken seats and open places.</summary>
public sealed record DepartureDto(
    TimeOnly? StartTime, TimeOnly? EndTime,
    int Capacity, decimal Booked, decimal Left,
    IReadOnlyList<string> TakenSeats);
