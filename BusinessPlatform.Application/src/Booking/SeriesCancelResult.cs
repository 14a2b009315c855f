using BusinessPlatform.Domain;

namespace BusinessPlatform.Application.Booking;

/// <summary>A cancelled series' outcome: how many bookings were
/// cancelled, what was done with the advance, and its amount.</summary>
public sealed record SeriesCancelResult(
    int Cancelled, AdvanceAction Action, decimal AdvanceAmount);
