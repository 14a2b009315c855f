/*
 * Immutable read models for storage lots: a lot summary row with bag counts, billed rent and
 * location, plus per-release and per-advance rows with their invoice and balance figures.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Storage;

namespace BusinessPlatform.Application.Storage;

/// <summary>
/// As a positional record it compares equal by every field value, and it carries the linked
/// invoice's total and due next to the release's own rent.
/// </summary>
public sealed record StorageReleaseDto(
    Guid Id,
    DateOnly Date,
    int Bags,
    decimal RatePerBag,
    decimal Rent,
    Guid InvoiceId,
    string InvoiceNumber,
    decimal InvoiceTotal,
    decimal InvoiceDue,
    DocumentStatus Status,
    bool ReleasedWithAdvanceOpen);

public sealed record StorageAdvanceDto(
    Guid Id,
    string Number,
    DateOnly Date,
    decimal Amount,
    decimal AppliedAmount,
    decimal Outstanding,
    DocumentStatus Status);

/// <summary>
/// The in, out and balance bag counts are stored as separate values, and nothing here derives one
/// from the others.
/// </summary>
public sealed record StorageLotListItem(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    string Season,
    string Commodity,
    DateOnly ReceivedOn,
    int BagsIn,
    int BagsOut,
    int BagsBalance,
    decimal RatePerBag,
    decimal RentBilled,
    decimal AdvanceOutstanding,
    StorageLotStatus Status,
    string? Chamber,
    string? Floor,
    string? Rack);
