namespace BusinessPlatform.Application.Packs;

/// <summary>
/// The library seat. Read side for the Packs page's per-customer expander, plus the nightly expiry sweep. Managing a pack
/// itself (record · register user · top up) rides the existing stock endpoints — a managed pack IS a stock movement.
/// </summary>
public interface IPackService
{
    /// <summary>A customer's packs with their uses, newest-expiring first. <paramref name="openOnly"/> drops exhausted and expired
    /// ones — the POS's question; the customer page asks the other, "is my file current?".</summary>
    Task<IReadOnlyList<CustomerPackDto>> ForCustomerAsync(Guid partyId, bool openOnly, CancellationToken ct);

    /// <summary>The packs agreed to be valid at the WEIGHER's own register and not yet run out — the weigh gate's read
    /// side: none → weigh and sell, one → that, several → the customer is asked which one. Includes fully-consumed packs the agreement
    /// still covers (coverage keeps counting draw-downs per covered unit); an expired pack is excluded (its covering set stays,
    /// but only on the driver's own BALANCE page, as a settled file).</summary>
    Task<IReadOnlyList<CustomerPackDto>> RedeemableAsync(Guid partyId, Guid productId, CancellationToken ct);

    /// <summary>The nightly sweep entry point: every un-expired pack whose window has closed, its unused balance taken back.
    /// Returns what it moved so the job's log line says the library is current.</summary>
    Task<PackExpiryResult> ExpireDueAsync(CancellationToken ct);
}
