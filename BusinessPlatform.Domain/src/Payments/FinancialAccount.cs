using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Payments;

/// <summary>A bank account, wallet or the till; payments point at accounts and accounts carry the type.</summary>
public class FinancialAccount : TenantSoftDeleteEntity
{
    public Guid? BranchId { get; set; }
    public string Name { get; set; } = null!;
    public FinancialAccountType Type { get; set; }
    public string? AccountNumber { get; set; }
    /// <summary>
    /// Every money account must map to a ledger account, because postings go there.
    /// </summary>
    public Guid LedgerAccountId { get; set; }   // the ledger account this money account posts to
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// CurrentBalance is denormalised. It is moved by every payment on this account, so keep it in
    /// step with postings.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    /// <summary>Mobile-money provider tag for a wallet (e.g. Nagad/Bkash/Rocket);
    /// null = plain account.</summary>
    public string? Provider { get; set; }
    /// <summary>Agent wallet: deposits earn a commission that is held as deferred
    /// until remittance. Other wallets stay treasury: a deposit there is funding,
    /// not revenue.</summary>
    public bool IsAgent { get; set; }
    /// <summary>The agent commission held as deferred; the remittance subtracts.</summary>
    public decimal DeferredCommission { get; set; }
}
