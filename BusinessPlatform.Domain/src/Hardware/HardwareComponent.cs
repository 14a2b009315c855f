namespace BusinessPlatform.Domain.Hardware;

/// <summary>One component of a bundle line.</summary>
public sealed record HardwareComponent(Guid ProductId, string Name, int Qty, decimal? UnitCost = null);
