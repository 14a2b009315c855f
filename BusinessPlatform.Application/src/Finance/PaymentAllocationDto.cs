/*
 * Immutable record pairing a target document, identified by type, id and number, with an amount.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

public sealed record PaymentAllocationDto(
    AllocationTargetType TargetType,
    Guid TargetDocumentId,
    string DocumentNumber,
    decimal Amount);
