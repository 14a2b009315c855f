/*
 * Immutable record with value equality, holding a unit's name, symbol and kind.
 */
namespace BusinessPlatform.Application.Tenancy;

using BusinessPlatform.Domain.Enums;

public sealed record UnitSpec(
    string Name,
    string Symbol,
    UnitKind Kind);
