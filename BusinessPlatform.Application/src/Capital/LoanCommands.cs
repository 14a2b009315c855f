/*
 * Immutable records carrying the input for creating, updating, cancelling and repaying a loan;
 * none of them validates its values.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Capital;

/// <summary>
/// ClientRef is optional and defaults to null.
/// </summary>
public sealed record CreateLoan(string Lender, LoanKind Kind, DateOnly Date,
    decimal PrincipalAmount, decimal InterestRatePct, int TenureMonths,
    DateOnly? StartDate, Guid? FinancialAccountId, string? Note,
    Guid? ClientRef = null);

/// <summary>
/// Same fields as CreateLoan, minus ClientRef.
/// </summary>
public sealed record UpdateLoan(string Lender, LoanKind Kind, DateOnly Date,
    decimal PrincipalAmount, decimal InterestRatePct, int TenureMonths,
    DateOnly? StartDate, Guid? FinancialAccountId, string? Note);

public sealed record CancelRecord(string Reason);

/// <summary>
/// Each repayment gives its principal and interest amounts separately.
/// </summary>
public sealed record RepayLoan(DateOnly Date, decimal PrincipalAmount, decimal InterestAmount,
    Guid? FinancialAccountId, string? Note,
    Guid? ClientRef = null);
