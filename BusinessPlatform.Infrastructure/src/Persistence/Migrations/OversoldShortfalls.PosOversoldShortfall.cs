/*
 * Creates the pos.oversold_shortfall table, fills it with one unresolved row per live POS
 * shortfall line, and removes it again on rollback. Check constraints bind the status column to
 * the three resolution columns, so a row is 'resolved' exactly when a source movement id, number
 * and date are all present. The indexes serve company-scoped lookups by date, by status and
 * creation time, and by each foreign id. The backfill SQL runs after the table and its constraints
 * exist, so every copied row must already satisfy them or the migration fails.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022070306_OversoldShortfalls")]
    public partial class OversoldShortfalls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "oversold_shortfall",
                schema: "pos",
                columns: table => new
                {
                    oversold_shortfall_id = table.Column<Guid>(type: "uuid", nullable: false),
                    company_id = table.Column<Guid>(type: "uuid", nullable: false),
                    product_id = table.Column<Guid>(type: "uuid", nullable: false),
                    pos_shortfall_line_id = table.Column<Guid>(type: "uuid", nullable: false),
                    pos_document_id = table.Column<Guid>(type: "uuid", nullable: true),
                    pos_shortfall_quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    document_number = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    business_date = table.Column<DateOnly>(type: "date", nullable: false),
                    status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    source_inventory_movement_id = table.Column<Guid>(type: "uuid", nullable: true),
                    movement_number = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    movement_date = table.Column<DateOnly>(type: "date", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    created_by = table.Column<Guid>(type: "uuid", nullable: true),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    updated_by = table.Column<Guid>(type: "uuid", nullable: true),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false),
                    deleted_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    deleted_by = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // The backfill reuses pos_shortfall_line_id as this key, so each copied row's
                    // id equals the line id it came from.
                    table.PrimaryKey("PK_oversold_shortfall", x => x.oversold_shortfall_id);
                    // BTRIM with no second argument strips spaces only, so a document number of
                    // all spaces is rejected. Backfilled numbers from pos_document must pass this
                    // check.
                    table.CheckConstraint("CK_oversold_shortfall_document_number_not_blank", "LENGTH(BTRIM(document_number)) > 0");
                    // This compares two booleans: status 'resolved' with a null movement_date
                    // gives true = false and fails. An 'unresolved' row with all three fields set
                    // gives false = true and also fails. An 'unresolved' row with only some of the
                    // fields set passes.
                    table.CheckConstraint("CK_oversold_shortfall_movement_number_resolved_shape", "(status = 'resolved') = ((source_inventory_movement_id IS NOT NULL) AND (movement_number IS NOT NULL) AND (movement_date IS NOT NULL))");
                    table.CheckConstraint("CK_oversold_shortfall_quantity_positive", "pos_shortfall_quantity > 0");
                    // A null movement_date passes, which covers unresolved rows.
                    table.CheckConstraint("CK_oversold_shortfall_resolution_date_order", "movement_date IS NULL OR movement_date >= business_date");
                    // Resolution numbers must be stored already trimmed; ' M-1' fails while 'M-1'
                    // passes.
                    table.CheckConstraint("CK_oversold_shortfall_resolution_metadata_normalized", "movement_number IS NULL OR movement_number = BTRIM(movement_number)");
                    // Only two status values are allowed. The backfill writes 'unresolved' with
                    // null resolution columns, which also satisfies the shape check above.
                    table.CheckConstraint("CK_oversold_shortfall_status_valid", "status = ANY (ARRAY['unresolved'::text, 'resolved'::text])");
                });

            migrationBuilder.CreateIndex(
                name: "IX_oversold_shortfall_business_date",
                schema: "pos",
                table: "oversold_shortfall",
                columns: new[] { "company_id", "business_date" });

            migrationBuilder.CreateIndex(
                name: "IX_oversold_shortfall_pos_document_id",
                schema: "pos",
                table: "oversold_shortfall",
                column: "pos_document_id");

            migrationBuilder.CreateIndex(
                name: "IX_oversold_shortfall_product_id",
                schema: "pos",
                table: "oversold_shortfall",
                column: "product_id");

            // The column order allows filtering on company and status and reading rows in
            // created_at order from the same index.
            migrationBuilder.CreateIndex(
                name: "IX_oversold_shortfall_queue_sort",
                schema: "pos",
                table: "oversold_shortfall",
                columns: new[] { "company_id", "status", "created_at" });

            migrationBuilder.CreateIndex(
                name: "IX_oversold_shortfall_source_inventory_movement_id",
                schema: "pos",
                table: "oversold_shortfall",
                column: "source_inventory_movement_id");

            // The unique index allows one row per shortfall line.
            migrationBuilder.CreateIndex(
                name: "UX_oversold_shortfall_pos_shortfall_line_id",
                schema: "pos",
                table: "oversold_shortfall",
                column: "pos_shortfall_line_id",
                unique: true);

            // Rows whose line or document is soft-deleted are skipped. The join also requires a
            // matching company_id, so a line whose document belongs to another company is not
            // copied. created_at falls back to updated_at and then now() when the line lacks
            // timestamps. NOT EXISTS skips lines that already have a row, so the unique index is
            // not hit by this insert.
            migrationBuilder.Sql("""
		INSERT INTO pos.oversold_shortfall (
		    oversold_shortfall_id,
		    company_id,
		    product_id,
		    pos_shortfall_line_id,
		    pos_document_id,
		    pos_shortfall_quantity,
		    document_number,
		    business_date,
		    status,
		    created_at,
		    updated_at,
		    is_deleted
		)
		SELECT lines.pos_shortfall_line_id,
		       lines.company_id,
		       lines.product_id,
		       lines.pos_shortfall_line_id,
		       lines.pos_document_id,
		       lines.shortfall_quantity,
		       documents.document_number,
		       documents.business_date,
		       'unresolved',
		       COALESCE(lines.created_at, lines.updated_at, now()),
		       now(),
		       false
		  FROM pos.pos_shortfall_line AS lines
		  JOIN pos.pos_document AS documents
		    ON documents.company_id = lines.company_id
		   AND documents.pos_document_id = lines.pos_document_id
		 WHERE lines.is_deleted = false
		   AND documents.is_deleted = false
		   AND NOT EXISTS (
		       SELECT 1
		         FROM pos.oversold_shortfall AS existing
		        WHERE existing.pos_shortfall_line_id = lines.pos_shortfall_line_id);
		""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes, constraints and all rows, including any
            // resolution data; the source shortfall lines are left as they were.
            migrationBuilder.DropTable(
                name: "oversold_shortfall",
                schema: "pos");
        }
    }
}
