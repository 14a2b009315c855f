using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260727053454_AddMedicineCatalogue")]
    public partial class AddMedicineCatalogue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The pg_trgm extension has to exist before the gin_trgm_ops index on SearchText below
            // is created.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:pg_trgm", ",,");

            migrationBuilder.AddColumn<Guid>(
                name: "MedicineId",
                table: "products",
                type: "uuid",
                nullable: true);

            // SearchText is a stored generated column. COALESCE keeps a null GenericName or
            // CompanyName from making the whole concatenation null in PostgreSQL. For example,
            // Name "A" with a null GenericName and CompanyName "C" gives "A  C".
            migrationBuilder.CreateTable(
                name: "medicines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MedexId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Strength = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    DosageForm = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    GenericName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CompanyName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    StripPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    UnitsPerStrip = table.Column<int>(type: "integer", nullable: true),
                    PackSize = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    PackPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SearchText = table.Column<string>(type: "text", maxLength: 256, nullable: true, computedColumnSql: "\"Name\" || ' ' || COALESCE(\"GenericName\", '') || ' ' || COALESCE(\"CompanyName\", '')", stored: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_medicines", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_products_MedicineId",
                table: "products",
                column: "MedicineId");

            // Unique, so a second medicine with the same MedexId cannot be inserted.
            migrationBuilder.CreateIndex(
                name: "IX_medicines_MedexId",
                table: "medicines",
                column: "MedexId",
                unique: true);

            // A GIN trigram index lets LIKE, ILIKE and similarity searches on SearchText use an
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_medicines_SearchText",
                table: "medicines",
                column: "SearchText")
                .Annotation("Npgsql:IndexMethod", "gin")
                .Annotation("Npgsql:IndexOperators", new[] { "gin_trgm_ops" });

            // Added only after medicines exists. Restrict blocks deleting a medicine while
            // products reference it; products with a null MedicineId are unaffected.
            migrationBuilder.AddForeignKey(
                name: "FK_products_medicines_MedicineId",
                table: "products",
                column: "MedicineId",
                principalTable: "medicines",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first, because medicines cannot be dropped while products
            // still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_products_medicines_MedicineId",
                table: "products");

            migrationBuilder.DropTable(
                name: "medicines");

            migrationBuilder.DropIndex(
                name: "IX_products_MedicineId",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MedicineId",
                table: "products");

            // Removing the annotation drops pg_trgm. The trigram index has already been removed
            // together with the medicines table.
            migrationBuilder.AlterDatabase()
                .OldAnnotation("Npgsql:PostgresExtension:pg_trgm", ",,");
        }
    }
}
