namespace BusinessPlatform.Domain.Sales;

// On which amount the trip SR earns commission: billed (face) or collected
// (cash in hand). Settled trips keep their snapshot, repricing only the open.
public enum VanCommissionBasis
{
    /// <summary>
    /// Billed is 0, so a trip without an explicit choice earns commission on billed amounts.
    /// </summary>
    Billed = 0,
    Collected = 1
}
