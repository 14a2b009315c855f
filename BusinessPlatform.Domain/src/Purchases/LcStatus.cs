namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// Numbering starts at 1, so a default 0 is not a valid status.
/// </summary>
public enum LcStatus { Opened = 1, Shipped = 2, Retired = 3, Cancelled = 4 }

// LcStep.Kind values. Kind is also the fixed ordering key within a step group.
public enum LcStepKind { Margin = 1, Retire = 2, Charge = 3 }
