/*
 * Reshapes stock balances from one row per business, product, variant, warehouse and batch into
 * one row per lot, where a lot also carries the date it was received. Up first stores a missing
 * batch as an empty string and merges duplicate rows of one key. It then adds nullable ReceivedOn
 * columns and fills them from the movement ledger. Only after that does it make BatchNo and
 * ReceivedOn required and build the new unique indexes. This order matters: the NOT NULL changes
 * would fail on unfilled rows, and the unique indexes would fail on unmerged duplicates. Down
 * drops the lot indexes and columns and brings back the nullable BatchNo and the five-column
 * index.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261021072303_LotReceivedOn")]
public partial class LotReceivedOn : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old index is dropped first: it treated a NULL VariantId as distinct,
        // so it could not stop duplicate rows of one key.
        migrationBuilder.DropIndex(
            name: "IX_stock_balances_BusinessId_ProductId_VariantId_WarehouseId_B~",
            table: "stock_balances");

        // "No batch" is stored as an empty string.
        migrationBuilder.Sql(
            """
            UPDATE stock_balances SET "BatchNo" = '' WHERE "BatchNo" IS NULL;

            -- Duplicate layers of one key (possible where the old index treated a NULL variant as
            -- distinct — some desktop databases): merge them into one row, quantity summed and value
            -- kept (Σ qty × cost), soonest expiry kept. Nothing references a balance row's id.
            WITH d AS (
              SELECT "Id",
                     row_number() OVER w AS rn,
                     sum("QtyBase") OVER k AS tq,
                     sum("QtyBase" * "MovingAvgCost") OVER k AS tv,
                     max("MovingAvgCost") OVER k AS mc,
                     min("ExpiryDate") OVER k AS me,
                     count(*) OVER k AS n
              FROM stock_balances
              WINDOW k AS (PARTITION BY "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo"),
                     w AS (PARTITION BY "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo" ORDER BY "Id"))
            UPDATE stock_balances b
            SET "QtyBase" = d.tq,
                "MovingAvgCost" = CASE WHEN d.tq <> 0 THEN round(d.tv / d.tq, 6) ELSE d.mc END,
                "ExpiryDate" = d.me
            FROM d
            WHERE b."Id" = d."Id" AND d.rn = 1 AND d.n > 1;

            DELETE FROM stock_balances b
            USING (SELECT "Id", row_number() OVER (PARTITION BY "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo"
                                                   ORDER BY "Id") AS rn FROM stock_balances) d
            WHERE b."Id" = d."Id" AND d.rn > 1;
            """);

        // Added as nullable so existing rows can take a value from the SQL below before the column
        // is made required.
        migrationBuilder.AddColumn<DateOnly>(
            name: "ReceivedOn",
            table: "stock_balances",
            type: "date",
            nullable: true);

        // Each movement later takes the ReceivedOn of the balance row whose key it matches, or its
        // own day if no row matches.
        migrationBuilder.AddColumn<DateOnly>(
            name: "ReceivedOn",
            table: "stock_movements",
            type: "date",
            nullable: true);

        // The balance table is joined to itself as b2 so the lateral subqueries can reach the row
        // being updated. The first subquery finds the entry time of the latest outflow that left
        // the running quantity at or below zero. The second takes the earliest UTC day of any
        // inflow entered after that time. Example: receipts on 1 and 5 March, an issue entered on
        // 10 March that brings the running quantity to 0, then a receipt on 12 March; emptied is
        // 10 March, so first_in is 12 March. With no qualifying inflow, COALESCE falls back to the
        // row's creation day.
        migrationBuilder.Sql(
            """
            -- A layer arrived with the first receipt after it last stood empty (what is on the shelf
            -- now came in then); a layer with no receipt on record (seeded, or older than the
            -- ledger) on the day its row was made. Ledger order is entry order (CreatedAtUtc).
            UPDATE stock_balances b
            SET "ReceivedOn" = COALESCE(r.first_in, (b."CreatedAtUtc" AT TIME ZONE 'UTC')::date)
            FROM stock_balances b2
            LEFT JOIN LATERAL (
              SELECT max(m."CreatedAtUtc") AS emptied
              FROM stock_movements m
              WHERE m."BusinessId" = b2."BusinessId" AND m."ProductId" = b2."ProductId"
                AND m."VariantId" IS NOT DISTINCT FROM b2."VariantId"
                AND m."WarehouseId" = b2."WarehouseId"
                AND COALESCE(m."BatchNo", '') = b2."BatchNo"
                AND m."RunningQty" <= 0 AND m."QtyBaseDelta" < 0) e ON true
            LEFT JOIN LATERAL (
              SELECT min((m."OccurredAtUtc" AT TIME ZONE 'UTC')::date) AS first_in
              FROM stock_movements m
              WHERE m."BusinessId" = b2."BusinessId" AND m."ProductId" = b2."ProductId"
                AND m."VariantId" IS NOT DISTINCT FROM b2."VariantId"
                AND m."WarehouseId" = b2."WarehouseId"
                AND COALESCE(m."BatchNo", '') = b2."BatchNo"
                AND m."QtyBaseDelta" > 0
                AND (e.emptied IS NULL OR m."CreatedAtUtc" > e.emptied)) r ON true
            WHERE b2."Id" = b."Id";

            -- Every past movement belongs to the one lot its key had (re-used numbers were merged,
            -- and their cost already blended, so they stay one lot).
            UPDATE stock_movements m
            SET "ReceivedOn" = b."ReceivedOn", "BatchNo" = COALESCE(m."BatchNo", '')
            FROM stock_balances b
            WHERE b."BusinessId" = m."BusinessId" AND b."ProductId" = m."ProductId"
              AND b."VariantId" IS NOT DISTINCT FROM m."VariantId"
              AND b."WarehouseId" = m."WarehouseId"
              AND b."BatchNo" = COALESCE(m."BatchNo", '');

            -- A movement whose layer row is gone: its own day.
            UPDATE stock_movements
            SET "ReceivedOn" = ("OccurredAtUtc" AT TIME ZONE 'UTC')::date, "BatchNo" = COALESCE("BatchNo", '')
            WHERE "ReceivedOn" IS NULL;
            """);

        // Both SQL steps above store "no batch" as '' instead of NULL, so BatchNo can now be
        // required on balances and movements.
        migrationBuilder.AlterColumn<string>(
            name: "BatchNo",
            table: "stock_balances",
            type: "character varying(64)",
            maxLength: 64,
            nullable: false,
            defaultValue: "",
            oldClrType: typeof(string),
            oldType: "character varying(64)",
            oldMaxLength: 64,
            oldNullable: true);

        // Every movement passes through one of the two movement UPDATEs above, since unmatched
        // ones still have a NULL ReceivedOn. Each of those updates coalesces BatchNo to '', so no
        // NULL is left here.
        migrationBuilder.AlterColumn<string>(
            name: "BatchNo",
            table: "stock_movements",
            type: "character varying(64)",
            maxLength: 64,
            nullable: false,
            defaultValue: "",
            oldClrType: typeof(string),
            oldType: "character varying(64)",
            oldMaxLength: 64,
            oldNullable: true);

        // The backfill gave each balance row a first receipt day or, failing that, its creation
        // day.
        migrationBuilder.AlterColumn<DateOnly>(
            name: "ReceivedOn",
            table: "stock_balances",
            type: "date",
            nullable: false,
            oldClrType: typeof(DateOnly),
            oldType: "date",
            oldNullable: true);

        // The last UPDATE above catches any movement still without a date, so this NOT NULL change
        // finds none.
        migrationBuilder.AlterColumn<DateOnly>(
            name: "ReceivedOn",
            table: "stock_movements",
            type: "date",
            nullable: false,
            oldClrType: typeof(DateOnly),
            oldType: "date",
            oldNullable: true);

        // NULLS NOT DISTINCT: VariantId can be NULL, and the NULLS-distinct default would let
        // two NULL rows share one (item, warehouse, batch, lot) key. The index on the
        // unbatched row ('') takes the same setting.
        migrationBuilder.CreateIndex(
            name: "ux_stock_balances_lot",
            table: "stock_balances",
            columns: new[] { "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo", "ReceivedOn" },
            unique: true)
            .Annotation("Npgsql:NullsDistinct", false);

        // This partial index ignores ReceivedOn. Among rows with BatchNo '', one item in one
        // warehouse may hold only one row, while a batched item may hold several lots that differ
        // by ReceivedOn. After the merge, unbatched rows already satisfy it, because the merge key
        // included BatchNo.
        migrationBuilder.CreateIndex(
            name: "ux_stock_balances_unbatched",
            table: "stock_balances",
            columns: new[] { "BusinessId", "ProductId", "VariantId", "WarehouseId" },
            unique: true,
            filter: "\"BatchNo\" = ''")
            .Annotation("Npgsql:NullsDistinct", false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The lot indexes include ReceivedOn, so they are dropped before that column.
        migrationBuilder.DropIndex(
            name: "ux_stock_balances_lot",
            table: "stock_balances");

        migrationBuilder.DropIndex(
            name: "ux_stock_balances_unbatched",
            table: "stock_balances");

        // Dropping ReceivedOn discards the lot dates on movements and balances; they are not kept
        // anywhere else.
        migrationBuilder.DropColumn(
            name: "ReceivedOn",
            table: "stock_movements");

        migrationBuilder.DropColumn(
            name: "ReceivedOn",
            table: "stock_balances");

        // Made nullable again, but no SQL turns the empty strings back into NULL, so unbatched
        // rows keep ''.
        migrationBuilder.AlterColumn<string>(
            name: "BatchNo",
            table: "stock_balances",
            type: "character varying(64)",
            maxLength: 64,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "character varying(64)",
            oldMaxLength: 64);

        // As with balances, movements keep the '' stored by Up.
        migrationBuilder.AlterColumn<string>(
            name: "BatchNo",
            table: "stock_movements",
            type: "character varying(64)",
            maxLength: 64,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "character varying(64)",
            oldMaxLength: 64);

        // This index needs at most one row per five-column key. Lots of one batch that differed
        // only by ReceivedOn share such a key once that column is gone, and unbatched rows all
        // hold '' here and compare as equal.
        migrationBuilder.CreateIndex(
            name: "IX_stock_balances_BusinessId_ProductId_VariantId_WarehouseId_B~",
            table: "stock_balances",
            columns: new[] { "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo" },
            unique: true);
    }
}
