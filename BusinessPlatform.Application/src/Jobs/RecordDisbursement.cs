/*
 * Immutable input recording a dated amount against a financial account, with optional voucher
 * details.
 */
using System;

namespace BusinessPlatform.Application.Jobs;

public sealed record RecordDisbursement(
    DateOnly Date, string Head, decimal Amount, Guid FinancialAccountId,
    string? VoucherNo = null, string? Note = null, Guid? ClientRef = null);
