namespace BusinessPlatform.Api.Controllers;

/// <summary>Why a waiver is being undone.</summary>
public sealed record CancelWaiverInput(string? Reason);
