/*
 * Adds a breakdown of each combo's component parts to a sales invoice DTO. It finds which invoice
 * lines are combo products, then loads their component definitions, the parts issued and returned
 * for the invoice, and the product and variant names. Each DTO line that has a combo definition or
 * issued parts gets its note replaced by an encoded part list. DTO lines are matched to invoice
 * lines by position.
 */
using System.Security.Claims;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    private async Task<SalesInvoiceDto> DecorateAsync(SalesInvoice inv, SalesInvoiceDto dto, CancellationToken ct)
    {
        var lineProductIds = inv.Lines.Select(l => l.ProductId).Distinct().ToList();
        // IgnoreQueryFilters turns off global filters, so the business check is applied here by
        // hand. Only products of the Combo kind are selected.
        var comboIds = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && lineProductIds.Contains(p.Id)
                        && p.Kind == (int)ProductKind.Combo)
            .Select(p => p.Id).ToListAsync(ct);
        // Invoices with no combo lines keep their DTO unchanged.
        if (comboIds.Count == 0) return dto;
        var issued = await ComboParts.IssuedAsync(_db, inv.Id, ct);
        var defined = (await _db.ComboComponents.AsNoTracking()
                .Where(c => comboIds.Contains(c.ComboProductId))
                .Select(c => new { c.ComboProductId, c.ComponentProductId, c.ComponentVariantId, c.Qty })
                .ToListAsync(ct))
            .GroupBy(c => c.ComboProductId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Open slots are components with no fixed variant, keyed by (combo product, component
        // product).
        var open = defined.SelectMany(g => g.Value.Where(c => c.ComponentVariantId == null)
            .Select(c => (g.Key, c.ComponentProductId))).ToHashSet();
        var picks = issued.Where(i => open.Contains((i.ComboProductId, i.ProductId))).ToList();
        // Returned quantities are loaded only when some issued part fills an open slot; otherwise
        // an empty lookup is used.
        var back = picks.Count > 0 ? await ComboParts.ReturnedAsync(_db, inv.Id, ct) : new();
        // Issued and defined component ids are joined so that one query loads all their names.
        var partIds = issued.Select(i => i.ProductId)
            .Concat(defined.Values.SelectMany(v => v.Select(c => c.ComponentProductId))).Distinct().ToList();
        var partNames = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && partIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var variantNames = await VariantLineNames.LoadAsync(_db,
            issued.Select(i => i.VariantId)
                .Concat(defined.Values.SelectMany(v => v.Select(c => c.ComponentVariantId))), ct);
        // DTO line i is paired with the i-th invoice line by LineNo, so dto.Lines must have the
        // same count and order.
        var ordered = inv.Lines.OrderBy(l => l.LineNo).ToList();
        var lines = dto.Lines.Select((l, i) =>
        {
            var ln = ordered[i];
            var covered = defined.TryGetValue(ln.ProductId, out var bom);
            // A line shows parts if its product has a combo definition or any part was issued
            // against that line.
            var showHier = covered || issued.Any(x => x.SalesInvoiceLineId == ln.Id);
            string? note = l.Note;
            if (showHier)
            {
                var parts = new List<ComboPartDto>();
                if (covered)
                    foreach (var c in bom!.Where(c => c.ComponentVariantId == null))
                    {
                        // Quantity scales with the line: 2 per combo on a line of 3 gives 6. The
                        // returned figure stays at its default when there is no match.
                        back.TryGetValue((ln.ProductId, c.ComponentProductId, c.ComponentVariantId), out var ret);
                        parts.Add(new ComboPartDto(partNames.GetValueOrDefault(c.ComponentProductId), null,
                            c.Qty * ln.Qty, ret));
                    }
                // Resolved components carry a variant name only when a variant is set, and never a
                // returned figure.
                var comps = ComboParts.Resolve(ln, issued, defined);
                parts.AddRange(comps.Select(c => new ComboPartDto(
                    partNames.GetValueOrDefault(c.ComponentProductId),
                    c.ComponentVariantId == null ? null : variantNames.GetValueOrDefault(c.ComponentVariantId.Value),
                    c.Qty, null)));
                // The encoded part list replaces any earlier note.
                note = ComboParts.Encode(parts);
            }
            return l with { Note = note };
        }).ToList();
        return dto with { Lines = lines };
    }
}
