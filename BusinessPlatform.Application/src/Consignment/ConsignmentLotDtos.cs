/*
 * Immutable positional records carrying consignment lot data: a flat row per lot for the list, and
 * per-line quantities and per-invoice sale rows for a lot's detail, each referencing parties,
 * products and settlements by Guid alongside their display names.
 */
using BusinessPlatform.Domain.Consignment;

namespace BusinessPlatform.Application.Consignment;

// ── Lot list row ───────────────────────────────────────────────────────────────

/// <summary>
/// Flat projection for the consignment lot list.
/// </summary>
public sealed record LotListItem(
	Guid Id,
	string Number,
	Guid ConsignorPartyId,
	string ConsignorName,
	DateOnly Date,
	ConsignmentLotStatus Status,
	decimal Received,
	decimal Sold,
	decimal Remaining,
	decimal GrossSales,
	Guid? SettlementId,
	string? SettlementNumber,
	string? Note);

// ── Lot detail ─────────────────────────────────────────────────────────────────

public sealed record LotLineDto(
	Guid Id,
	int LineNo,
	Guid ProductId,
	Guid? VariantId,
	string ProductName,
	string UnitSymbol,
	decimal Received,
	decimal Sold,
	decimal Returned,
	decimal Wasted,
	decimal Remaining,
	string? Note);

/// <summary>
/// One invoice sale row for a lot, holding the buyer party, product name, quantity, rate and amount
/// as separate values.
/// </summary>
public sealed record LotSaleDto(
	Guid InvoiceId,
	string InvoiceNumber,
	DateOnly Date,
	Guid PartyId,
	string PartyName,
	string ProductName,
	decimal Qty,
	decimal Rate,
	decimal Amount);
