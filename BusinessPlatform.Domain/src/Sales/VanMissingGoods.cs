namespace BusinessPlatform.Domain.Sales;

// What happens to opening stock not sold/returned at settlement: charged to
// the SR as a ledger debit (recoverable later), or written off as loss.
public enum VanMissingGoods
{
    /// <summary>
    /// ChargeToSr is 0, so it applies whenever no choice is stored.
    /// </summary>
    ChargeToSr = 0,
    WriteOff = 1,
    /// <summary>Counted as sold by the SR: valued into the trip's sales.</summary>
    Sellable = 2
}
