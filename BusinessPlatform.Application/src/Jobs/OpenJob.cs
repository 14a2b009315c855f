/*
 * Immutable, value-equal input records for opening a job and for editing one; opening requires
 * only a party and a date.
 */
using System;

namespace BusinessPlatform.Application.Jobs;

public sealed record OpenJob(
    Guid PartyId,
    DateOnly OpenedOn,
    string? Title = null, string? LcNo = null, string? BlNo = null,
    string? BillOfEntryNo = null, string? ContainerNos = null, string? Port = null,
    string? GoodsDescription = null, decimal? AssessableValue = null, string? Notes = null,
    Guid? ClientRef = null);

/// <summary>
/// Every field defaults to null, and there is no party, date or ClientRef here.
/// </summary>
public sealed record UpdateJob(
    string? Title = null, string? LcNo = null, string? BlNo = null,
    string? BillOfEntryNo = null, string? ContainerNos = null, string? Port = null,
    string? GoodsDescription = null, decimal? AssessableValue = null, string? Notes = null);
