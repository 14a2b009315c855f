using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Consignment;

/// <summary>Read model of an external-supplier (consignor) advance — prepaid credit from a consignor.</summary>
public sealed record AdvanceDto(
    Guid Id, string Number, Guid ConsignorPartyId, string ConsignorName, DateOnly Date,
    decimal Amount, decimal AppliedAmount, decimal Outstanding, DocumentStatus Status, string? Note);

/// <summary>An open consignor goods lot with units still on hand — the pickable pool for a consignor sale.</summary>
public sealed record OpenLotDto(
    Guid LotId, string Number, Guid ConsignorPartyId, string ConsignorName, DateOnly Date,
    Guid ProductId, Guid? VariantId, decimal Remaining);

/// <summary>One row of a per-consignor statement: <c>Owed</c> raises what is owed to the consignor,
/// <c>Settled</c> lowers it, and <c>Balance</c> is the running total.</summary>
public sealed record ConsignorStatementRow(
    DateOnly Date, string Kind, string Number, string Description, decimal Owed, decimal Settled, decimal Balance);

/// <summary>A consignor's running statement.
/// <c>Closing</c> = what is owed to this consignor now.</summary>
public sealed record ConsignorStatementDto(
    Guid PartyId, string PartyName, IReadOnlyList<ConsignorStatementRow> Rows, decimal Closing);
