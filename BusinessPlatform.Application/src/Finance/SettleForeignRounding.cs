/*
 * Declares two immutable records: a purchase id, date and client reference, and a settlement
 * result with number, amount and status.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record SettleForeignRounding(Guid PurchaseId, DateOnly Date, Guid ClientRef);

public sealed record PurchaseSettledDto(Guid PurchaseId, string Number, decimal Settled, Domain.Enums.DocumentStatus Status);
