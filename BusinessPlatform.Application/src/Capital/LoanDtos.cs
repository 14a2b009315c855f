using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Capital;

/// <summary>Loan snapshot for the API. Paise.</summary>
public sealed record LoanDto(
    Guid Id,
    string Number,
    string? Lender,
    LoanKind Kind,
    DateOnly Date,
    decimal PrincipalAmount,
    decimal OutstandingPrincipal,
    decimal InterestRatePct,
    int TenureMonths,
    DateOnly StartDate,
    decimal EmiAmount,
    int PaidInstallments,
    int TotalInstallments,
    DateOnly? NextDueDate,
    Guid FinancialAccountId,
    string? AccountName,
    LoanStatus Status,
    string? Note,
    decimal TotalInterest = 0m,
    decimal InterestPaid = 0m);

/// <summary>One installment of a loan's repayment schedule (paise).</summary>
public sealed record LoanInstallmentDto(
    Guid Id,
    int SeqNo,
    DateOnly DueDate,
    decimal PrincipalDue,
    decimal InterestDue,
    decimal TotalDue,
    LoanInstallmentStatus Status,
    DateOnly? PaidDate);
