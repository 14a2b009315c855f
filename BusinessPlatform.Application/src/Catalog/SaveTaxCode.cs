/*
 * Tax code save input; defaults give exclusive computation and active status.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Catalog;

public sealed record SaveTaxCode(
    string Name,
    decimal Rate,
    TaxComputation Computation = TaxComputation.Exclusive,
    bool IsActive = true);
