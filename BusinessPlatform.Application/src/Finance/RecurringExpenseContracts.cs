/*
 * Immutable records for recurring expenses: a read view with resolved names and due status, an
 * input for saving a definition, and an input for recording an amount.
 */
using System;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Each id travels with its display name; BranchId and NextDueDate may be null.
/// </summary>
public sealed record RecurringExpenseDto(
    Guid Id,
    string Name,
    Guid CategoryId,
    string CategoryName,
    Guid FinancialAccountId,
    string AccountName,
    Guid? BranchId,
    string BranchName,
    decimal Amount,
    int DayOfMonth,
    string StartMonth,
    string? EndMonth,
    bool AutoPost,
    bool IsActive,
    DateOnly? NextDueDate,
    bool Due,
    string? Note,
    string? LastError);

/// <summary>
/// IsActive defaults to true and Note to null.
/// </summary>
public sealed record SaveRecurringExpense(
    string Name,
    Guid CategoryId,
    Guid FinancialAccountId,
    Guid? BranchId,
    decimal Amount,
    int DayOfMonth,
    string StartMonth,
    string? EndMonth,
    bool AutoPost,
    bool IsActive = true,
    string? Note = null);

/// <summary>
/// Only Amount is required; the other fields default to null.
/// </summary>
public sealed record RecordRecurringExpense(
    decimal Amount,
    DateOnly? Date = null,
    string? Note = null,
    DateOnly? ExpectedDue = null);
