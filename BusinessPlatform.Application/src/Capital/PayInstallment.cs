using System;

namespace BusinessPlatform.Application.Capital;

/// <summary>Input for paying one EMI installment.</summary>
/// <param name="FinancialAccountId">Account to pay from (must be invoice-payment compatible).</param>
/// <param name="Date">Payment date; the API clamps to today when omitted.</param>
/// <param name="Note">Optional note.</param>
/// <param name="ClientRef">Offline-sync idempotency key.</param>
public sealed record PayInstallment(Guid? FinancialAccountId, DateOnly? Date, string? Note, Guid? ClientRef = null);
