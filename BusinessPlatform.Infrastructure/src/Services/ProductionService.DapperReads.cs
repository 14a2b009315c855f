/*
 * Reads production receipts with hand-written SQL run through Dapper, each method on one
 * connection opened from a connection scope. ListAsync builds one WHERE clause and optional joins
 * from its filters, then runs a count query and a page query with the same filters.
 * GetLatestRecipeAsync first finds the newest receipt for a product and variant that has
 * ingredient lines. It then returns that receipt's lines as a recipe.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Branches;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductionService : IProductionService
{
    /// <summary>
    /// A null filter argument leaves its condition out. The result carries one page of rows plus
    /// the total number of matching rows.
    /// </summary>
    public async Task<PagedResult<ProductionListItem>> ListAsync(ConnectionScope scope,
        Guid? workOrderId, Guid? productId, DateTime? from, DateTime? to,
        int page, int pageSize, CancellationToken ct)
    {
        using var db = ScopeConnectionFactory.Open(scope);
        // The factory and connection are disposed when the method ends, and both queries below
        // share this connection.
        await using var conn = await db.OpenConnectionAsync(ct);

        // The date range is half-open, with from inclusive and to exclusive. A null bound is
        // passed as NULL, which makes its test true.
        var where = """
            WHERE (@from IS NULL OR r.produced_at >= @from)
              AND (@to   IS NULL OR r.produced_at <  @to)
            """;
        var workOrderJoin = "";
        var productJoin = "";
        if (workOrderId.HasValue)
        {
            // These are inner joins, so with the work-order filter on, receipts not linked to an
            // order item drop out before the order id is compared.
            workOrderJoin = "JOIN production_order_items poi ON poi.id = r.production_order_item_id\n                             JOIN production_line_runs plr ON plr.id = poi.run_id";
            where += " AND plr.order_id = @workOrderId";
        }

        if (productId.HasValue)
        {
            // When the work-order filter is on, poi is already joined by workOrderJoin, so joining
            // it again would repeat the alias. The product filter checks the receipt's own product.
            if (!workOrderId.HasValue)
                productJoin = $"    LEFT JOIN production_order_items poi ON poi.id = r.production_order_item_id";
            where += " AND r.product_id = @productId";
        }

        // The count reuses the page query's filter joins and WHERE so the total describes the same
        // filtered set.
        var countSql = $"SELECT COUNT(*) FROM production_receipt r {workOrderJoin} {productJoin} {where}";

        // Both scalar subqueries return NULL for a receipt with no order item. The display number
        // is the order number, a hyphen and the purchase item label. Sorting on id after
        // produced_at keeps rows with equal timestamps in a fixed order across pages.
        var listSql = $"""
            SELECT r.id,
                   r.product_id,
                   p.body                 AS product_name,
                   u.abbreviation         AS unit_abbrev,
                   r.variant_id,
                   v.label                AS variant_label,
                   r.assembled_qty,
                   r.defect_qty,
                   r.produced_at,
                   (SELECT plr.order_id
                      FROM production_order_items poi2
                      JOIN production_line_runs plr ON plr.id = poi2.run_id
                     WHERE poi2.id = r.production_order_item_id
                     LIMIT 1) AS work_order_id,
                   (SELECT (ord.number || '-' || pi.label)
                      FROM production_order_items poi2
                      JOIN production_line_runs plr ON plr.id = poi2.run_id
                      JOIN production_orders ord ON ord.id = plr.order_id
                      JOIN purchase_lines pl ON pl.id = ord.line_id
                      JOIN purchase_items pi ON pi.id = pl.item_id
                     WHERE poi2.id = r.production_order_item_id
                     LIMIT 1) AS work_order_number
            FROM production_receipt r
            JOIN products p ON p.id = r.product_id
            JOIN units   u ON u.id = p.unit_id
            LEFT JOIN nomenclature_variants v ON v.id = r.variant_id
            {workOrderJoin}
            {productJoin}
            {where}
            ORDER BY r.produced_at DESC, r.id DESC
            LIMIT @s OFFSET @o
            """;

        var total = await DapperHelper.ExecuteScalarAsync<long>(conn, new CommandDefinition(countSql,
            new { workOrderId, productId, from, to }, cancellationToken: ct));

        // Pages are 1-based: the offset is (page - 1) * pageSize, so page 3 of size 20 skips 40
        // rows and returns rows 41 to 60.
        var items = (await DapperHelper.QueryAsync<ProductionListItem>(conn,
            new CommandDefinition(listSql, new
            {
                workOrderId, productId, from, to, s = pageSize, o = (page - 1) * pageSize
            }, cancellationToken: ct))).ToList();

        return new PagedResult<ProductionListItem>(items, total, page, pageSize);
    }

    /// <summary>
    /// Returns null when no matching receipt has ingredient lines. Otherwise the lines of the
    /// newest such receipt become the recipe.
    /// </summary>
    public async Task<ProductionRecipeDto?> GetLatestRecipeAsync(
        Guid productId, Guid? variantId, CancellationToken ct)
    {
        // Unlike ListAsync, the scope comes from the branch access result rather than from the
        // caller.
        var access = await GetBranchAccessAsync(ct);
        using var db = ScopeConnectionFactory.Open(access.Scope);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Most recent receipt for this product (optionally variant), which has at least one ingredient line.
        const string recSql = """
            SELECT r.id
            FROM production_receipt r
            WHERE r.product_id = @productId
              AND r.variant_id IS NOT DISTINCT FROM @variantId
              AND EXISTS (SELECT 1 FROM production_receipt_line rl WHERE rl.receipt_id = r.id)
            ORDER BY r.produced_at DESC
            LIMIT 1
            """;
        // IS NOT DISTINCT FROM makes a null variantId match only receipts without a variant, not
        // receipts of every variant.
        var recId = await DapperHelper.ExecuteScalarAsync<Guid?>(conn, new CommandDefinition(recSql,
            new { productId, variantId }, cancellationToken: ct));
        if (recId is null) return null;

        // The variant join is a left join, so lines without a variant still appear with a null
        // label. Lines come back sorted by position.
        const string fetchSql = """
            SELECT rl.material_id        AS material_id,
                   p.body                AS material_name,
                   m.abbreviation        AS unit_abbrev,
                   rl.variant_id         AS nomenclature_variant_id,
                   nm.label              AS variant_label,
                   rl.qty                AS qty,
                   rl.position           AS position
            FROM production_receipt_line rl
            JOIN products p ON p.id = rl.material_id
            JOIN units   m ON m.id = p.unit_id
            LEFT JOIN nomenclature_variants nm ON nm.id = rl.variant_id
            WHERE rl.receipt_id = @recId
            ORDER BY rl.position
            """;
        var materials = (await DapperHelper.QueryAsync<ProductionMaterialDraft>(conn,
            new CommandDefinition(fetchSql, new { recId }, cancellationToken: ct))).ToList();

        // The recipe echoes the requested product and variant ids rather than values read back
        // from the receipt.
        return new ProductionRecipeDto(productId, variantId, materials);
    }
}
