/*
 * Holds a tenant's fiscal years and its chart of accounts as plain data. Accounts form a tree:
 * ParentId points upward, and Parent and Children are the two navigation sides of that same link.
 * Each account also carries its class, its normal balance and an optional control role.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Accounting;
public class FiscalYear : TenantEntity
{
    public string Name { get; set; } = default!;
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool IsClosed { get; set; }
}
public class Account : TenantSoftDeleteEntity
{
    public string Code { get; set; } = default!;
    public string Name { get; set; } = default!;
    public AccountType Type { get; set; }
    public NormalBalance NormalBalance { get; set; }
    public Guid? ParentId { get; set; }
    public Account? Parent { get; set; }
    public ICollection<Account> Children { get; set; } = new List<Account>();
    public bool IsControl { get; set; }
    /// <summary>
    /// Starts at None. IsControl is a separate flag and is not derived from this value.
    /// </summary>
    public ControlAccountType ControlType { get; set; } = ControlAccountType.None;
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
}
