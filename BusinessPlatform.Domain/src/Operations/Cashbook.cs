using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Operations;

/// <summary>
/// Named expense/income categories for cashbook vouchers. Kind selects the side;
/// <see cref="LedgerAccountId"/> overrides the global other-income/other-expense
/// mapping per category (optional).
/// </summary>
public class CashbookCategory : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public CashbookKind Kind { get; set; }
    /// <summary>
    /// When LedgerAccountId is null, the category posts to the global other-income or other-expense
    /// account.
    /// </summary>
    public Guid? LedgerAccountId { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Recurring income/expense template: the monthly bills (rent, utilities,
/// subscriptions, staff wages). Each due cycle is posted as one cashbook voucher;
/// <c>AutoPost=false</c> parks it as Draft for manual confirm. Missed cycles post
/// as backdated rows at their own date, never pooled into today.
/// </summary>
public class RecurringExpense : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public Guid CategoryId { get; set; }
    public Guid FinancialAccountId { get; set; }
    public Guid? BranchId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>Posting day of month.</summary>
    public int DayOfMonth { get; set; }
    /// <summary>First cycle (1st of a month), inclusive.</summary>
    public DateOnly StartMonth { get; set; }
    /// <summary>Last cycle inclusive; null = open-ended.</summary>
    public DateOnly? EndMonth { get; set; }
    /// <summary>false = matured cycles land as Draft vouchers instead of Confirmed.</summary>
    public bool AutoPost { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>The next unposted cycle (first of month).</summary>
    public DateOnly NextDueDate { get; set; }
    public string? Note { get; set; }
    /// <summary>Latest cycle error; null when the last run succeeded.</summary>
    public string? LastError { get; set; }
}
