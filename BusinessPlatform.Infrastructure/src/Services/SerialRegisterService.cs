/*
 * Builds one page of the serial-number register, where each row is a unit of a serial-tracked
 * product. It first narrows the serials by the caller's branch access, a status filter and a
 * free-text search, then counts and pages them. Only for the rows on that page does it batch-load
 * product, variant, warehouse, purchase, invoice, party and warranty data, one query per kind
 * keyed by the collected ids. It then joins these in memory into SerialRegisterRow records. Every
 * query uses AsNoTracking, and nothing is written.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal sealed class SerialRegisterService : ISerialRegisterService
{
    private readonly AppDbContext _db;
    private readonly IBranchAccess _branch;

    public SerialRegisterService(AppDbContext db, IBranchAccess branch)
    {
        _db = db;
        _branch = branch;
    }

    public async Task<PagedResult<SerialRegisterRow>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var q = _db.ProductSerials.AsNoTracking();

        // Branch-აზე შეზღუდული მომხმარებელი = საკუთარი დასახელ
        // შენი მაგაზიები / საწყობები და მათთან დაკავშირებული ჩანაწერები.
        if (access.FilterBranchId is Guid b)
        {
            // Warehouses with no branch count as shared, and serials with no warehouse are kept as
            // well. The subquery stays an IQueryable, so Contains becomes part of the SQL and the
            // warehouses are never loaded into memory.
            var mine = _db.Warehouses
                .Where(w => w.BranchId == b || w.BranchId == (Guid?)null)
                .Select(w => (Guid?)w.Id);
            q = q.Where(x => x.WarehouseId == null || mine.Contains(x.WarehouseId));
        }

        // The filter is matched case-insensitively, so "InStock" and "instock" behave the same. A
        // null, empty or unknown value applies no status condition.
        q = (page.Filter ?? "").ToLowerInvariant() switch
        {
            "instock" => q.Where(x => x.Status == SerialStatus.InStock),
            "sold" => q.Where(x => x.Status == SerialStatus.Sold),
            "writtenoff" => q.Where(x => x.Status == SerialStatus.WrittenOff),
            "returned" => q.Where(x => x.Status == SerialStatus.ReturnedToSupplier),
            _ => q,
        };
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            var raw = page.Search.Trim();
            var upper = raw.ToUpperInvariant();
            // The backslash is escaped first so that the escapes added for % and _ are not
            // doubled. For example, "5%_x" becomes "%5\%\_x%", and ILike then matches those
            // characters literally anywhere in the product name.
            var like = $"%{raw.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
            var byName = _db.Products
                .Where(p => EF.Functions.ILike(p.Name, like))
                .Select(p => p.Id);
            // Serials are matched case-insensitively by upper-casing both sides. A hit on the
            // secondary serial or on the product name also selects the row.
            q = q.Where(x => x.Serial.ToUpper().Contains(upper)
                || (x.Serial2 != null && x.Serial2.ToUpper().Contains(upper))
                || byName.Contains(x.ProductId));
        }

        // The total is counted before Skip/Take, so it reflects every filtered match and not just
        // this page.
        var total = await q.CountAsync(ct);
        // The newest receipts come first. Serial is the tie-breaker, which keeps the paging order
        // stable when several units share the same received date.
        var rows = await q.OrderByDescending(x => x.ReceivedOn).ThenBy(x => x.Serial).Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        // The early return skips every lookup query when the page is empty.
        if (rows.Count == 0)
        {
            return new PagedResult<SerialRegisterRow>(Array.Empty<SerialRegisterRow>(), total, page.NormalizedPage, page.NormalizedSize);
        }

        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();
        var productRows = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.SerialLabel, p.Serial2Label })
            .ToDictionaryAsync(p => p.Id, ct);
        // This is a name-only view for the row mapping; productRows is kept because it also
        // supplies the two serial labels.
        var products = productRows.ToDictionary(p => p.Key, p => p.Value.Name);
        var variants = await VariantLineNames.LoadAsync(_db, rows.Select(r => r.VariantId), ct);
        var whIds = rows.Where(r => r.WarehouseId != null).Select(r => r.WarehouseId!.Value).Distinct().ToList();
        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(w => whIds.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        // შეძენა/გაყიდვა — სერიული ნომრის შესაძლო "წყარო" (დღითიდღე მოძრაობა/შემოსვლა-გასვლა).
        var purIds = rows.Where(r => r.PurchaseId != null).Select(r => r.PurchaseId!.Value).Distinct().ToList();
        var purchases = await _db.Purchases.AsNoTracking()
            .Where(p => purIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Number, p.PartyId })
            .ToDictionaryAsync(p => p.Id, ct);
        var invIds = rows.Where(r => r.SalesInvoiceId != null).Select(r => r.SalesInvoiceId!.Value).Distinct().ToList();
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => invIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Number, i.Date, i.PartyId })
            .ToDictionaryAsync(i => i.Id, ct);
        // Supplier ids from purchases and customer ids from invoices are merged, so one query
        // loads both kinds of party.
        var partyIds = purchases.Values.Select(p => (Guid?)p.PartyId)
            .Concat(invoices.Values.Select(i => (Guid?)i.PartyId))
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Phone })
            .ToDictionaryAsync(p => p.Id, ct);
        // This query only narrows candidates by invoice set and upper-cased serial. It can return
        // cards whose serial belongs to a different invoice on the page, which is why the exact
        // invoice-and-serial pairing is redone for each row below.
        var serials = rows.Select(r => r.Serial.ToUpper()).ToList();
        var cards = await _db.WarrantyRecords.AsNoTracking()
            .Where(w => invIds.Contains(w.SalesInvoiceId) && w.Serial != null
                && serials.Contains(w.Serial.ToUpper()))
            .Select(w => new { w.SalesInvoiceId, w.Serial, w.EndDate, w.Unit })
            .ToListAsync(ct);

        var result = rows.Select(r =>
        {
            purchases.TryGetValue(r.PurchaseId ?? Guid.Empty, out var pur);
            // A missing invoice id, or one with no loaded invoice, leaves inv null. That in turn
            // leaves the customer and the warranty card null.
            var inv = r.SalesInvoiceId is Guid invId && invoices.TryGetValue(invId, out var i) ? i : null;
            var pp = pur is not null && parties.TryGetValue(pur.PartyId, out var pr) ? pr : null;
            var cp = inv is not null && parties.TryGetValue(inv.PartyId, out var cpp) ? cpp : null;
            var card = inv is null ? null
                : cards.FirstOrDefault(c => c.SalesInvoiceId == inv.Id
                    && string.Equals(c.Serial, r.Serial, StringComparison.OrdinalIgnoreCase));
            // Sale fields are filled only while the status is Sold, so returned or written-off
            // units hide any invoice they still reference. A missing product name shows as "—".
            // The lifetime flag is true only when the matched card has no end date and its unit is
            // Lifetime.
            return new SerialRegisterRow(r.Serial, r.ProductId,
                products.GetValueOrDefault(r.ProductId) ?? "—",
                (r.VariantId is Guid vidx && variants.TryGetValue(vidx, out var vn)) ? vn : null,
                r.Status,
                (r.WarehouseId is Guid wid && warehouses.TryGetValue(wid, out var wn)) ? wn : null,
                r.ReceivedOn,
                pur?.Id, pur?.Number, pp?.Name,
                r.Status == SerialStatus.Sold ? inv?.Id : null,
                r.Status == SerialStatus.Sold ? inv?.Number : null,
                r.Status == SerialStatus.Sold ? inv?.Date : null,
                r.Status == SerialStatus.Sold ? cp?.Name : null,
                r.Status == SerialStatus.Sold ? cp?.Phone : null,
                card?.EndDate,
                card is { EndDate: null, Unit: BusinessPlatform.Domain.Enums.WarrantyUnit.Lifetime },
                r.Serial2,
                productRows.TryGetValue(r.ProductId, out var lbl) ? lbl.SerialLabel : null,
                productRows.TryGetValue(r.ProductId, out var lbl2) ? lbl2.Serial2Label : null);
        }).ToList();

        return new PagedResult<SerialRegisterRow>(result, total, page.NormalizedPage, page.NormalizedSize);
    }
}
