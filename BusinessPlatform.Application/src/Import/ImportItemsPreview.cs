/*
 * Carries lists of new category, unit and brand names; NewBrands defaults to null when omitted.
 */
namespace BusinessPlatform.Application.Import;

public sealed record ImportItemsPreview(
    IReadOnlyList<string> NewCategories,
    IReadOnlyList<string> NewUnits,
    IReadOnlyList<string>? NewBrands = null);
