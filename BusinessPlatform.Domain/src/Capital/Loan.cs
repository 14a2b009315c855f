using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Capital;

/// <summary>
/// One shop-level loan: a bank line (revolving) or a one-time takeout. A repayment
/// (<see cref="LoanRepayment"/>) is what reduces <see cref="OutstandingPrincipal"/> and can mark
/// the loan <see cref="LoanStatus.Closed"/>, but the loan ROW itself is never deleted — it stays
/// as a standing record of what was borrowed and repaid.
/// </summary>
public class Loan : TenantEntity
{
    /// <summary>
    /// Per-business loan document number.
    /// </summary>
    public string Number { get; set; } = null!;
    public string? Lender { get; set; }
    public LoanKind Kind { get; set; }
    public DateOnly Date { get; set; }

    /// <summary>
    /// Term loans: the original principal this row was posted with. Bank lines: the revolving
    /// FACILITY; it never decrements with repayments.
    /// </summary>
    public decimal PrincipalAmount { get; set; }

    /// <summary>Term loans: LIVE balance, reduced by each principal repayment; Closed at 0. Bank lines: LIVE amount drawn.</summary>
    public decimal OutstandingPrincipal { get; set; }
    /// <summary>
    /// Annual interest rate as a percentage.
    /// </summary>
    public decimal InterestRatePct { get; set; }

    // Term loans only (bank lines ignore all three): the amortisation schedule is materialised
    // as LoanInstallment rows at posting time and never recomputed from these after.
    public int TenureMonths { get; set; }
    public DateOnly StartDate { get; set; }
    public decimal EmiAmount { get; set; }

    /// <summary>
    /// The account the borrowed money went into.
    /// </summary>
    public Guid FinancialAccountId { get; set; }
    /// <summary>
    /// Closed once a term loan's OutstandingPrincipal reaches zero.
    /// </summary>
    public LoanStatus Status { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Reversal stamp.
    /// </summary>
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>
    /// Set together with CancelledAtUtc when the loan is reversed.
    /// </summary>
    public string? CancelReason { get; set; }

    public ICollection<LoanRepayment> Repayments { get; set; } = [];
    public ICollection<LoanInstallment> Schedule { get; set; } = [];
}

/// <summary>
/// One scheduled EMI slot of a term <see cref="Loan"/>. A matching repayment marks it
/// <see cref="LoanInstallmentStatus.Paid"/>, records <see cref="PaidDate"/> (the repayment's own
/// date, not <see cref="DueDate"/>) and <see cref="RepaymentId"/> (the repayment's own
/// <see cref="EntityBase.Id"/>, never its Number).
/// </summary>
public class LoanInstallment : TenantEntity
{
    public Guid LoanId { get; set; }
    public Loan Loan { get; set; } = null!;

    /// <summary>
    /// Position of the slot in the schedule, starting from the first EMI.
    /// </summary>
    public int SeqNo { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal PrincipalDue { get; set; }
    public decimal InterestDue { get; set; }
    /// <summary>
    /// Example: principal 900 and interest 100 make a total of 1000.
    /// </summary>
    public decimal TotalDue => PrincipalDue + InterestDue;

    public LoanInstallmentStatus Status { get; set; }

    /// <summary>The repayment's own document date, not <see cref="DueDate"/> — see this class's own doc comment.</summary>
    public DateOnly? PaidDate { get; set; }

    /// <summary>
    /// Null until a repayment settles this slot.
    /// </summary>
    public Guid? RepaymentId { get; set; }
}

/// <summary>
/// One repayment of a term <see cref="Loan"/>, with its own principal/interest split.
/// <c>Number</c> is a per-business document code for display only; a
/// <see cref="LoanInstallment.RepaymentId"/> references this entity's <see cref="EntityBase.Id"/>.
/// </summary>
public class LoanRepayment : TenantEntity
{
    public string Number { get; set; } = null!;
    public Guid LoanId { get; set; }
    public Loan Loan { get; set; } = null!;
    public DateOnly Date { get; set; }
    /// <summary>
    /// The principal share lowers the loan's OutstandingPrincipal; the interest share does not.
    /// </summary>
    public decimal PrincipalAmount { get; set; }
    public decimal InterestAmount { get; set; }
    public Guid FinancialAccountId { get; set; }
    public string? Note { get; set; }
}
