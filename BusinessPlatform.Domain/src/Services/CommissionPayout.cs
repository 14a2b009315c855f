using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Domain.Services;

/// <summary>Commission paid out to a provider from a financial account.</summary>
public class CommissionPayout : TenantEntity
{
    public string Number { get; set; } = null!;
    public Guid ProviderId { get; set; }
    public Guid FinancialAccountId { get; set; }
    public FinancialAccount FinancialAccount { get; set; } = null!;
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
}

/// <summary>Commission taken back from a provider because the goods came back.</summary>
public class CommissionReversal : TenantEntity
{
    public Guid ProviderId { get; set; }
    public Guid SalesReturnId { get; set; }
    public SalesReturn SalesReturn { get; set; } = null!;
    public decimal Amount { get; set; }
    /// <summary>A referral commission rather than a service one.</summary>
    public bool IsReferral { get; set; }
}
