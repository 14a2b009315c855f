namespace BusinessPlatform.Application.Booking;

/// <summary>
/// What was done with a reservation's deposit.
/// </summary>
public sealed record AdvanceOutcome(AdvanceAction Action, decimal Amount, string PartyName, decimal Of = 0m);
