/*
 * Immutable, value-compared sync record holding a tax code's rate, computation kind and status
 * flags.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

public sealed record SyncTaxCode(
    Guid Id,
    string Name,
    decimal Rate,
    TaxComputation Computation,
    bool IsActive,
    bool IsDeleted);
