/*
 * Prices customer order lines by checking and pricing each line in turn, returning a validation
 * failure at the first problem or the priced lines with their summed subtotal. Variant and product
 * rows for all lines are loaded in one joined query up front; modifier groups, option values and
 * option sets are then queried per line. A line's unit price is the product base price plus the
 * variant's additional price plus the price modifier of each accepted choice, after every
 * configured group's minimum and maximum selection counts are enforced. Choices in
 * ErasablePrivateUnit groups also set the private-piece fields of the resulting PricedLine.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PublicService : IPublicService
{
    /// <summary>
    /// Stops at the first failing line, so a failure carries a single message and never partial
    /// lines. Example: quantities 2 and 1 at unit prices 10.00 and 4.50 give a subtotal of 24.50.
    /// </summary>
    private async Task<Result<(IReadOnlyList<PricedLine> Lines, decimal Subtotal)>> PriceLinesAsync(
        IReadOnlyList<PublicOrderLineInput> lines, CancellationToken ct)
    {
        // Distinct ids keep the query's id list short when several lines share a variant, and the
        // join brings each variant's product name, base price and kind back in the same round
        // trip.
        var variantIds = lines.Select(l => l.ProductVariantId).Distinct().ToArray();
        var anyVariant = await db.ProductVariants.AsNoTracking()
            .Where(v => variantIds.Contains(v.Id))
            .Join(db.Products.AsNoTracking(), v => v.ProductId, p => p.Id,
                (v, p) => new { v.Id, p.Name, v.Sku, v.ProductId, v.AdditionalPrice, v.IsAvailable, BasePrice = p.BasePrice, Kind = p.ProductKind, p.UnitPrice, p.UnitLabel })
            .ToListAsync(ct);
        // Lookup by variant id for the loop below; requested ids with no matching row simply have
        // no entry.
        var variants = anyVariant.ToDictionary(x => x.Id);

        decimal subtotal = 0;
        var lineResult = new List<PricedLine>();
        foreach (var line in lines)
        {
            // A line with neither a variant nor any choice groups is rejected here; an empty
            // variant with choices goes on to the lookup below.
            if (line.ProductVariantId == Guid.Empty && line.ChoiceGroups.Count == 0)
                return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                {
                    $"Line '{line.LineId}': variant is required for product '{line.ProductName}'."
                }));

            // TryGetValue leaves vRow null for an unknown id, which the next check turns into a
            // validation failure.
            variants.TryGetValue(line.ProductVariantId, out var vRow);
            if (vRow is null)
                return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                {
                    $"Line '{line.LineId}': variant was not found for product '{line.ProductName}'."
                }));
            var displayName = vRow != null ? $"{vRow.Name} ({vRow.Sku})" : line.ProductName;
            // Unit price before choices, e.g. a base of 8.00 plus an additional 1.50 gives 9.50.
            var baseline = vRow.BasePrice + vRow.AdditionalPrice;

            // Ordering by DisplayOrder decides which group's error is reported first when several
            // groups fail.
            var groups = await db.ModifierGroups.AsNoTracking()
                .Where(mg => mg.ProductId == vRow!.ProductId)
                .OrderBy(mg => mg.DisplayOrder)
                .Select(mg => new { mg.Id, mg.Name, mg.SelectionKind, mg.MinSelections, mg.MaxSelections })
                .ToListAsync(ct);
            // Loads option values for every requested variant; the OptionSetId check further down
            // narrows them to this line's variant.
            var optionValues = await db.OptionValues.AsNoTracking()
                .Where(v => variantIds.Contains(v.ProductVariantId))
                .Select(v => new { v.Id, v.OptionSetId, v.Value, v.PriceModifier, v.DisplayOrder })
                .ToListAsync(ct);

            // Group submitted choices by group for min/max + ordering.
            decimal lineModifiers = 0;
            // Maps each submitted group id to its selections; a configured group the customer left
            // out has no key.
            var grouped = line.ChoiceGroups.GroupBy(g => g.ModifierGroupId).ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.ToArray());

            // If no groups are configured, no choices are accepted.
            const string groupValidationPropertyName = "customer_choices.modifier_group_id";
            if (groups.Count == 0)
            {
                if (line.ChoiceGroups.Count > 0)
                    return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(
                        new[] { "Selected child options are not configured for this variant." },
                        propertyName: groupValidationPropertyName));
            }
            else
            {
                foreach (var group in groups)
                {
                    // A missing submission counts as zero selections, so a group with
                    // MinSelections 1 fails with "got 0".
                    var selIds = grouped.TryGetValue(group.Id, out var sel) ? sel : [];
                    if (selIds.Count < group.MinSelections)
                        return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                        {
                            $"'{group.Name}' needs at least {group.MinSelections} choice(s), got {selIds.Count}.",
                        }, propertyName: groupValidationPropertyName));
                    // Example: MaxSelections 2 with three selected ids fails with "got 3".
                    if (selIds.Count > group.MaxSelections)
                        return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                        {
                            $"'{group.Name}' allows at most {group.MaxSelections} choice(s), got {selIds.Count}.",
                        }, propertyName: groupValidationPropertyName));

                    // Check optionValues belong/targeted this group (by OptionSetId).
                    var setIds = await db.OptionSets.AsNoTracking()
                        .Where(os => os.ProductVariantId == line.ProductVariantId)
                        .Select(os => os.Id)
                        .ToListAsync(ct);
                    // An empty list means no option set was found for this line's variant.
                    if (setIds.Count == 0)
                    {
                        return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                        {
                            $"Selected child options do not all belong to '{group.Name}' for this variant.",
                        }, propertyName: groupValidationPropertyName));
                    }
                    // Each selected id must be an option value in one of this variant's option
                    // sets; each accepted value's PriceModifier is added, so modifiers 0.50 and
                    // 1.00 add 1.50 to the unit price.
                    foreach (var id in selIds)
                    {
                        var v = optionValues.FirstOrDefault(ov => ov.Id == id && setIds.Contains(ov.OptionSetId));
                        if (v == null)
                            return Result.Failure<(IReadOnlyList<PricedLine>, decimal)>(Error.Validation(new[]
                            {
                                $"Selected child options do not all belong to '{group.Name}' for this variant.",
                            }, propertyName: $"customer_choices.{id}"));
                        lineModifiers += v!.PriceModifier;
                    }
                }
            }

            // Detect private-unit lines from the modifier groups.
            decimal visiblePieces = 1;
            decimal erasablePieces = 0;
            bool sawPrivate = false;
            foreach (var kv in grouped)
            {
                // FirstAsync throws if a submitted group id has no ModifierGroup row; groups of
                // any other selection kind are skipped.
                var kind = await db.ModifierGroups.Where(g => g.Id == kv.Key).Select(g => g.SelectionKind).FirstAsync(ct);
                if (kind != ProductOptionSelectionKind.ErasablePrivateUnit) continue;
                foreach (var id in kv.Value)
                {
                    var v = optionValues.FirstOrDefault(ov => ov.Id == id);
                    // Ids not among the loaded option values are ignored here rather than
                    // rejected.
                    if (v is null) continue;
                    var pieces = visiblePieces;
                    // A value of "4" or "5" sets the piece count to that number; any other value
                    // keeps the current count.
                    if (string.Equals(v.Value, "4", StringComparison.OrdinalIgnoreCase)) pieces = 4;
                    else if (string.Equals(v.Value, "5", StringComparison.OrdinalIgnoreCase)) pieces = 5;

                    sawPrivate = true;
                    if (!string.Equals(v.Value, "4", StringComparison.OrdinalIgnoreCase))
                        erasablePieces += baseline + lineModifiers;
                    // Later matching choices overwrite earlier ones, so the last one processed
                    // sets PrivateVisiblePieces.
                    visiblePieces = pieces;
                }
            }

            // Example: quantity 3 at a post-choice unit price of 10.50 gives a line subtotal of
            // 31.50, which is added to the running subtotal.
            var baselineAfterMods = baseline + lineModifiers;
            decimal lineSubtotal = line.Quantity * (sawPrivate ? baselineAfterMods
                                                       : baselineAfterMods);
            subtotal += lineSubtotal;

            // UnitBasePrice excludes choice modifiers while UnitPrice and LineTotal include them;
            // the private-piece fields keep their defaults of 1 and 0 when no ErasablePrivateUnit
            // choice applied.
            lineResult.Add(new PricedLine(
                LineId: line.LineId,
                ProductVariantId: line.ProductVariantId,
                ProductId: vRow?.ProductId ?? Guid.Empty,
                DisplayName: displayName,
                UnitBasePrice: baseline,
                UnitPrice: baselineAfterMods,
                LineTotal: lineSubtotal,
                IncludesEmBody: sawPrivate,
                PrivateVisiblePieces: visiblePieces,
                PrivateErasablePieces: erasablePieces,
                CustomizationJson: line.CustomizationJson));
        }

        // Lines are returned in input order, one per submitted line.
        return Result.Success<(IReadOnlyList<PricedLine> Lines, decimal Subtotal)>((lineResult, subtotal));
    }

    /// <summary>
    /// Private to this service; each instance describes one priced input line and is built only by
    /// PriceLinesAsync.
    /// </summary>
    private sealed record PricedLine(
        Guid LineId,
        Guid ProductVariantId,
        Guid ProductId,
        string DisplayName,
        decimal UnitBasePrice,
        decimal UnitPrice,
        decimal LineTotal,
        bool IncludesEmBody,
        decimal PrivateVisiblePieces,
        decimal PrivateErasablePieces,
        string? CustomizationJson);
}
