/*
 * Immutable data records carrying loan repayment details and a capital summary of money in,
 * drawings and outstanding loan.
 */
namespace BusinessPlatform.Application.Capital;

public sealed record LoanRepaymentDto(
    Guid Id, string Number, DateOnly Date,
    decimal PrincipalAmount, decimal InterestAmount, string AccountName);

public sealed record CapitalSummaryDto(
    decimal CapitalIn, decimal Drawings, decimal LoanOutstanding);
