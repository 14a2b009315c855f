/*
 * Immutable records describing an account statement: a header with period, balances and totals,
 * plus its dated lines.
 */
using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Services;

namespace BusinessPlatform.Application.Reports;

/// <summary>Una línea del estado de movimientos de un titular.</summary>
public sealed record AccountStatementRow(
    DateOnly Date,
    string? Type,
    string? Number,
    string? Detail,
    decimal In,
    decimal Out,
    decimal Balance);

/// <summary>
/// The record computes nothing, so the opening, closing and total amounts must be set by whoever
/// builds it to agree with Rows.
/// </summary>
public sealed record AccountStatementReport(
    DateOnly From,
    DateOnly To,
    string AccountType,
    decimal Opening,
    decimal Closing,
    decimal TotalIn,
    decimal TotalOut,
    IReadOnlyList<AccountStatementRow> Rows);
