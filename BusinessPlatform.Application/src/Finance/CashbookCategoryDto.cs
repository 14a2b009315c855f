/*
 * Immutable record carrying a cashbook category's id, name, kind and active flag.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

public sealed record CashbookCategoryDto(Guid Id, string Name, CashbookKind Kind, bool IsActive);
