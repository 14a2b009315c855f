using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Two additive changes (no table type change, no column type change — no
    /// Delta re-wrap / Recast in <c>Up</c> needed):
    /// 1. A NEW nullable column on <c>online_orders</c> — the publicly
    ///    shareable customer link is generated at submit and stored directly,
    ///    so re-reading it later (the post-submit summary screen) never
    ///    regenerates it after the submission has been committed.
    /// 2. A SEED-ONLY data correction: in the canonical default Online Orders
    ///    workflow the Verkauf category is labelled "Bestellung"; the internal
    ///    comment surface must read "Diskussion mit den Verkäufer" (matching
    ///    every other sales workflow's Feedback category). Only the SEEDED
    ///    "Online-Bestellungen" workflow's category is touched — never a
    ///    customized/user-created workflow.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260926175407_OnlineOrdersDirectBilling")]
    public partial class OnlineOrdersDirectBilling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing orders keep NULL and only orders submitted
            // after this migration get a stored link. At most 2000 characters; a longer value is
            // rejected by PostgreSQL rather than cut short. Down drops this column and every link
            // stored in it.
            migrationBuilder.AddColumn<string>(
                name: "shareable_link",
                table: "online_orders",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true);

            // The UPDATE renames only an active sales category still named 'Bestellung' in the
            // active workflow whose name and description both match the seeder's constants, so a
            // renamed or customized category is left alone. Running it again matches no rows,
            // because the name no longer equals 'Bestellung'. The seeder constants are spliced
            // into the SQL text directly, so a single quote in any of them would break the
            // statement.
            migrationBuilder.Sql(
                $"""
                UPDATE workflow_categories wc
                SET name = '{online_order_workflow_seeder.FeedbackCategoryName}'
                FROM workflows w
                WHERE wc.workflow_id = w.id
                  AND wc.is_sales = TRUE
                  AND wc.is_active = TRUE
                  AND w.name = '{online_order_workflow_seeder.WorkflowName}'
                  AND w.description = '{online_order_workflow_seeder.WorkflowDescription}'
                  AND w.is_active = TRUE
                  AND wc.name = 'Bestellung'
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MIGRATION-ASYMMETRY-CONDONED: the seed-only category correction
            // ('Bestellung' -> 'Diskussion mit den Verkäufer') is intentionally
            // NOT reverted — rolling the migration back must never revert a
            // repository admin's deliberate, current-product customization of
            // the seeded Online Orders workflow back to a stale label (which
            // would permanently clobber any post-migration customization of
            // the reserved-name workflow). Downgrading wipes held online
            // orders' shareable links (the column itself is removed);
            // existing holds bill normally (the deliberate
            // discussed-orders-bill-at-finalization edge case — no
            // already-finalized bill is ever mutated by this migration's Down).
            migrationBuilder.DropColumn(
                name: "shareable_link",
                table: "online_orders");
        }
    }
}
