/*
 * Immutable records describing units of measure and tax codes, typed by domain enums.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Catalog;

public sealed record UnitDto(Guid Id, string Name, string Symbol, UnitKind Kind, bool IsActive);
/// <summary>
/// Carries no Id, and IsActive defaults to true when omitted.
/// </summary>
public sealed record SaveUnit(string Name, string Symbol, UnitKind Kind, bool IsActive = true);

public sealed record TaxCodeDto(Guid Id, string Name, decimal Rate, TaxComputation Computation, bool IsActive);
