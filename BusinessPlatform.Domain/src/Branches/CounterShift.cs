using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Branches;

/// <summary>A biller's session at a <see cref="Counter"/> — open against a day's float, sales accrue to it, and it closes against a physical count.</summary>
public class CounterShift : TenantEntity
{
    /// <summary>SHF-NNNNNN document number. Stamped at open (not close) so a still-Open row already has its final id.</summary>
    public string Number { get; set; } = null!;

    public Guid CounterId { get; set; }
    /// <summary>
    /// Branch and cash account are copied from the counter so the shift keeps them after the
    /// counter changes.
    /// </summary>
    public Guid BranchId { get; set; }
    public Guid CashAccountId { get; set; }

    public ShiftStatus Status { get; set; }
    public Guid OpenedByUserId { get; set; }
    public DateTimeOffset OpenedAtUtc { get; set; }
    /// <summary>
    /// OpeningFloat is the cash placed in the drawer; OpeningBook is the system balance at open.
    /// </summary>
    public decimal OpeningFloat { get; set; }
    public decimal OpeningBook { get; set; }

    /// <summary>Null while <see cref="Status"/> is still <see cref="ShiftStatus.Open"/>.</summary>
    public Guid? ClosedByUserId { get; set; }

    /// <summary>
    /// Null while the shift is open.
    /// </summary>
    public DateTimeOffset? ClosedAtUtc { get; set; }

    /// <summary>The system's own running balance at close.</summary>
    public decimal ClosingBook { get; set; }

    /// <summary>What the biller physically counted at close.</summary>
    public decimal CountedCash { get; set; }

    /// <summary>CountedCash - ClosingBook.</summary>
    public decimal Difference { get; set; }

    /// <summary>JSON array like <c>[{ "denom": 1000, "qty": 3 }, …]</c>, or null when no breakdown was entered.</summary>
    public string? Denominations { get; set; }

    /// <summary>
    /// A free-text note on the shift.
    /// </summary>
    public string? Note { get; set; }
}
