namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Undo a step of a warranty claim, with an optional date.
/// </summary>
public sealed record UndoClaimStep(string Step, DateOnly? On = null);
