/*
 * Creates two PostgreSQL tables and four indexes for marketing conversion tracking. One table
 * holds conversion events, including their delivery status, attempt count and last error. The
 * other holds one set of browser and request details per user. Both tables are created before the
 * indexes, because each index refers to its table by name. No foreign key is declared, so the
 * UserId columns link rows only by value.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260730164240_AddMarketingConversionTracking")]
    public partial class AddMarketingConversionTracking : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Value is numeric(18,2), so amounts are rounded to two decimal places. CurrencyCode holds
            // at most three characters. OccurredAtUtc and CreatedAtUtc are separate columns, so
            // when an event happened and when its row was written can differ.
            migrationBuilder.CreateTable(
                name: "conversion_events",
                columns: table => new
                {
                    Id = table.Column<global::System.Guid>(type: "uuid", nullable: false),
                    EventName = table.Column<global::System.String>(type: "character varying(60)", maxLength: 60, nullable: false),
                    EventId = table.Column<global::System.String>(type: "character varying(120)", maxLength: 120, nullable: false),
                    OccurredAtUtc = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<global::System.Guid>(type: "uuid", nullable: true),
                    Value = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    CurrencyCode = table.Column<global::System.String>(type: "character varying(3)", maxLength: 3, nullable: true),
                    PropertiesJson = table.Column<global::System.String>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    MirroredInBrowser = table.Column<global::System.Boolean>(type: "boolean", nullable: false),
                    Status = table.Column<global::System.Int32>(type: "integer", nullable: false),
                    Attempts = table.Column<global::System.Int32>(type: "integer", nullable: false),
                    DeliveredAtUtc = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Error = table.Column<global::System.String>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, so two rows describing the same event can both be
                    // inserted unless the unique index on EventName and EventId rejects the
                    // second.
                    table.PrimaryKey("PK_conversion_events", x => x.Id);
                });

            // UserId is not nullable here, unlike in conversion_events. Every identity row must
            // belong to a user, while an event row may have no user.
            migrationBuilder.CreateTable(
                name: "marketing_identities",
                columns: table => new
                {
                    Id = table.Column<global::System.Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<global::System.Guid>(type: "uuid", nullable: false),
                    Fbp = table.Column<global::System.String>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Fbc = table.Column<global::System.String>(type: "character varying(400)", maxLength: 400, nullable: true),
                    UserAgent = table.Column<global::System.String>(type: "character varying(400)", maxLength: 400, nullable: true),
                    IpAddress = table.Column<global::System.String>(type: "character varying(64)", maxLength: 64, nullable: true),
                    SourceUrl = table.Column<global::System.String>(type: "character varying(500)", maxLength: 500, nullable: true),
                    UpdatedAtUtc = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is a separate Id, so keeping one row per user relies entirely on the
                    // unique UserId index created last.
                    table.PrimaryKey("PK_marketing_identities", x => x.Id);
                });

            // The pair must be unique, not each column alone. For example, ("Purchase", "a1") and
            // ("Lead", "a1") can both be stored, but a second ("Purchase", "a1") fails with a
            // unique violation. Both columns are non-null, so every row is checked.
            migrationBuilder.CreateIndex(
                name: "IX_conversion_events_EventName_EventId",
                table: "conversion_events",
                columns: ["EventName", "EventId"],
                unique: true);

            // Status comes first, so this index serves queries that fix one Status value and then
            // filter or sort by CreatedAtUtc, such as reading the oldest rows in a given status. A
            // query on CreatedAtUtc alone cannot use the index efficiently.
            migrationBuilder.CreateIndex(
                name: "IX_conversion_events_Status_CreatedAtUtc",
                table: "conversion_events",
                columns: ["Status", "CreatedAtUtc"]);

            // The index is non-unique, so one user can have many events. Rows with a null UserId
            // are still indexed and share the null key.
            migrationBuilder.CreateIndex(
                name: "IX_conversion_events_UserId_OccurredAtUtc",
                table: "conversion_events",
                columns: ["UserId", "OccurredAtUtc"]);

            // Because UserId is non-null and unique, inserting a second identity for the same user
            // fails. Code that changes a user's identity must update the existing row instead.
            migrationBuilder.CreateIndex(
                name: "IX_marketing_identities_UserId",
                table: "marketing_identities",
                column: "UserId",
                unique: true);
        }
    }
}
