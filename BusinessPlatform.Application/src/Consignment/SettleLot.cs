/*
 * Holds the inputs for settling a consignment lot as an immutable record; only Date is required,
 * and every other value defaults to null when omitted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BusinessPlatform.Application.Consignment;

/// <summary>
/// The record performs no validation, so nothing stops CommissionPercent and CommissionPerUnit from
/// both being set.
/// </summary>
public sealed record SettleLot(
    DateOnly Date,
    decimal? CommissionPercent = null,
    decimal? CommissionPerUnit = null,
    IReadOnlyList<SettleLotCharge>? Charges = null,
    decimal? AdvanceApplied = null,
    Guid? PaidOnAccountId = null,
    IReadOnlyList<SettleLotDisposition>? Dispositions = null,
    string? Note = null,
    Guid? ClientRef = null);
