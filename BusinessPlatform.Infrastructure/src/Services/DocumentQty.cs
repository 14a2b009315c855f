/*
 * Both public methods sum lines per document and unit in the database, then pass the (document,
 * unit, quantity) rows to ShapeAsync. ShapeAsync looks up unit symbols in one more query and
 * merges rows by symbol, and Shape builds one list per document, largest quantity first.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Document-section <c>Units</c> breakdown — batched (a few queries for any
/// number of documents). Sales derive from invoice lines; purchases from purchase lines,
/// free quantity included. A unit without a known symbol shows under an empty label.</summary>
internal static class DocumentQty
{
  public static async Task<Dictionary<Guid, IReadOnlyList<UnitQty>>> ForSalesAsync(
    AppDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct)
  {
    // An empty id set returns an empty dictionary without querying. Ids whose documents have no
    // lines are left out of every result rather than mapped to empty lists.
    if (ids.Count == 0) return [];
    var rows = await db.SalesInvoiceLines.AsNoTracking()
      .Where(l => ids.Contains(l.SalesInvoiceId))
      .GroupBy(l => new { l.SalesInvoiceId, l.UnitId })
      .Select(g => new { g.Key.SalesInvoiceId, g.Key.UnitId, Qty = g.Sum(x => x.Qty) })
      .ToListAsync(ct);
    return await ShapeAsync(db, rows.Select(r => (r.SalesInvoiceId, r.UnitId, r.Qty)).ToList(), ct);
  }

  public static async Task<Dictionary<Guid, IReadOnlyList<UnitQty>>> ForPurchasesAsync(
    AppDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct)
  {
    if (ids.Count == 0) return [];
    var rows = await db.PurchaseLines.AsNoTracking()
      .Where(l => ids.Contains(l.PurchaseId))
      .GroupBy(l => new { l.PurchaseId, l.UnitId })
      .Select(g => new { g.Key.PurchaseId, g.Key.UnitId, Qty = g.Sum(x => x.Qty + x.FreeQty) })
      .ToListAsync(ct);
    return await ShapeAsync(db, rows.Select(r => (r.PurchaseId, r.UnitId, r.Qty)).ToList(), ct);
  }

  private static async Task<Dictionary<Guid, IReadOnlyList<UnitQty>>> ShapeAsync(
    AppDbContext db, List<(Guid DocId, Guid UnitId, decimal Qty)> rows, CancellationToken ct)
  {
    var unitIds = rows.Select(r => r.UnitId).Distinct().ToList();
    // The symbol lookup is skipped when no lines matched, so no query runs with an empty id list.
    Dictionary<Guid, string> symbols = unitIds.Count == 0
      ? []
      : await db.Units.AsNoTracking().IgnoreQueryFilters()  // loaded by id: not tenant-scoped
          .Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);

    // Regrouping by symbol rather than unit id merges different units that share a symbol. For
    // example, two units both labelled "kg" with quantities 2 and 3 become one "kg" entry of 5.
    var labelled = rows.Select(r => (r.DocId, Unit: symbols.GetValueOrDefault(r.UnitId) ?? "", r.Qty));
    return Shape(labelled.GroupBy(r => (r.DocId, r.Unit))
      .Select(g => (g.Key.DocId, g.Key.Unit, g.Sum(x => x.Qty))));
  }

  /// <summary>
  /// Rounding comes after all summing and uses decimal.Round's default midpoint-to-even rule to
  /// three places, so 1.2345 becomes 1.234.
  /// </summary>
  private static Dictionary<Guid, IReadOnlyList<UnitQty>> Shape(
    IEnumerable<(Guid DocId, string Unit, decimal Qty)> rows) =>
    rows.GroupBy(r => r.DocId).ToDictionary(
      g => g.Key,
      g => (IReadOnlyList<UnitQty>)g.OrderByDescending(r => r.Qty)
        .Select(r => new UnitQty(r.Unit, decimal.Round(r.Qty, 3))).ToList());
}
