namespace BusinessPlatform.Domain.Hardware;

// Combo: every component always ships; the price is what it is. Package: the
// component picks are up-sell OPTIONS over a fixed base — the price stays
// fixed and the customer may swap a pick for a same-tier pick.
public enum HardwareBundleKind
{
    Combo = 0,
    /// <summary>
    /// A Package price never changes with swaps, and only same-tier picks may be exchanged.
    /// </summary>
    Package = 1
}
