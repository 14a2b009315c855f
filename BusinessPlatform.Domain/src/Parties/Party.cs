using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Parties;

public class Party : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public PartyKind Kind { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// Phone normalized for storage/search: Bangladesh writings collapsed to +8801XXXXXXXXX
    /// (spaces/dashes/brackets stripped). Null when no phone was given. Unique per tenant
    /// for Customer/Both when set, so local, 880 and +880 writings of one number all
    /// resolve to the SAME customer.
    /// </summary>
    public string? PhoneNormalized { get; set; }

    /// <summary>WhatsApp contact number.</summary>
    public string? WhatsApp { get; set; }
    public string? Email { get; set; }
    public string? AddressLine { get; set; }
    public string? City { get; set; }
    public string? TaxId { get; set; }

    /// <summary>Maximum outstanding receivable (sale-on-credit gate); null = unlimited.</summary>
    public decimal? CreditLimit { get; set; }
    public int? PaymentTermDays { get; set; }
    public Guid? DefaultPriceListId { get; set; }
    public bool IsWholesaleBuyer { get; set; }
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// Denormalised current balance, maintained by the Payment/SaleReturn/PurchaseReturn
    /// handlers.
    /// </summary>
    public decimal Balance { get; set; }
    /// <summary>
    /// Reward-points running balance; the per-event history is its own
    /// reward-points ledger — this column caches its tip.
    /// </summary>
    public int RewardPoints { get; set; }
    /// <summary>
    /// Denormalised last-movement date — the cached tip of whatever documents
    /// touch this party (sales, purchases, returns, receipts/payments). The
    /// balances report's active filter and export read it straight off the
    /// party row.
    /// </summary>
    public DateOnly? LastActivityOn { get; set; }
    /// <summary>Party photo — a public object URL.</summary>
    public string? PhotoUrl { get; set; }
    /// <summary>
    /// The walk-in party is the system's default counter customer.
    /// </summary>
    public bool IsSystemWalkIn { get; set; }
    /// <summary>The date the customer promised to pay by.</summary>
    public DateOnly? PromiseDate { get; set; }
    /// <summary>Party note: free text shown on their invoices and statement.</summary>
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
}
