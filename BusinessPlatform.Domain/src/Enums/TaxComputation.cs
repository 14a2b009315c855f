namespace BusinessPlatform.Domain.Enums;

// How a line's tax amount is derived from the rate.
public enum TaxComputation
{
    /// <summary>
    /// At a 10% rate, Exclusive on 100 adds 10 tax, while Inclusive on 110 holds 10 tax.
    /// </summary>
    Exclusive = 0,   // tax on top of the amount
    Inclusive = 1    // tax is contained in the entered amount
}
