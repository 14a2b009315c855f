using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260926093000_AddUserInboxPushAndSaleClientRef")]
    public partial class AddUserInboxPushAndSaleClientRef : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ClientRef is nullable, so existing invoice rows need no value. It gets uniqueness
            // only through the filtered index created below.
            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // None of the tables created here declare foreign keys, not even
            // user_notifications.BroadcastId. The database therefore never checks those ids, and
            // the creation order does not matter.
            migrationBuilder.CreateTable(
                name: "announcement_broadcasts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Body = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                    LinkUrl = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    Audience = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    SentByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    SentAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RecipientCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_announcement_broadcasts", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "expo_push_tokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Token = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    DeviceName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    FailCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_expo_push_tokens", x => x.Id);
                });

            // Idempotency records are scoped by BusinessId. The same Key under two different
            // businesses gives two separate rows.
            migrationBuilder.CreateTable(
                name: "idempotency_records",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<Guid>(type: "uuid", nullable: false),
                    Operation = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    ResponseJson = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_idempotency_records", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "push_subscriptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Endpoint = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                    P256dh = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Auth = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    UserAgent = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    FailCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_push_subscriptions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "user_notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Body = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                    LinkUrl = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    ReadAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DedupeKey = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    BroadcastId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_notifications", x => x.Id);
                });

            // This index is unique only where ClientRef is set. A repeated BusinessId and
            // ClientRef pair fails on insert. Any number of rows with null ClientRef can coexist,
            // including every invoice that existed before this column was added.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_ClientRef",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_announcement_broadcasts_SentAtUtc",
                table: "announcement_broadcasts",
                column: "SentAtUtc",
                descending: new bool[0]);

            migrationBuilder.CreateIndex(
                name: "IX_expo_push_tokens_AegisUserId",
                table: "expo_push_tokens",
                column: "AegisUserId");

            // Token is unique across the whole table, not per user. Inserting a token that is
            // already stored under another AegisUserId conflicts instead of adding a row. The
            // AegisUserId index above is not unique and serves per-user lookups.
            migrationBuilder.CreateIndex(
                name: "IX_expo_push_tokens_Token",
                table: "expo_push_tokens",
                column: "Token",
                unique: true);

            // A second insert with the same BusinessId and Key fails, so at most one stored
            // response exists for each key within a business.
            migrationBuilder.CreateIndex(
                name: "IX_idempotency_records_BusinessId_Key",
                table: "idempotency_records",
                columns: new[] { "BusinessId", "Key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_push_subscriptions_AegisUserId",
                table: "push_subscriptions",
                column: "AegisUserId");

            // Endpoint follows the same rule as expo tokens: it is unique across the table
            // regardless of AegisUserId.
            migrationBuilder.CreateIndex(
                name: "IX_push_subscriptions_Endpoint",
                table: "push_subscriptions",
                column: "Endpoint",
                unique: true);

            // Rows with a null BroadcastId are left out, so this index only holds notifications
            // that are tied to a broadcast.
            migrationBuilder.CreateIndex(
                name: "IX_user_notifications_BroadcastId",
                table: "user_notifications",
                column: "BroadcastId",
                filter: "\"BroadcastId\" IS NOT NULL");

            // Each business and user can have at most one notification per DedupeKey. Rows with a
            // null DedupeKey are outside the index and are never checked against each other.
            migrationBuilder.CreateIndex(
                name: "IX_user_notifications_BusinessId_AegisUserId_DedupeKey",
                table: "user_notifications",
                columns: new[] { "BusinessId", "AegisUserId", "DedupeKey" },
                unique: true,
                filter: "\"DedupeKey\" IS NOT NULL");

            // Id is stored descending within each business and user. A scan of one user's
            // notifications therefore returns them in descending Id order without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_user_notifications_BusinessId_AegisUserId_Id",
                table: "user_notifications",
                columns: new[] { "BusinessId", "AegisUserId", "Id" },
                descending: new[] { false, false, true });

            // Only rows with ReadAtUtc null are indexed. Setting ReadAtUtc drops a row out of the
            // index, so counting unread rows per business and user scans unread rows only.
            migrationBuilder.CreateIndex(
                name: "ix_user_notifications_unread",
                table: "user_notifications",
                columns: new[] { "BusinessId", "AegisUserId" },
                filter: "\"ReadAtUtc\" IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables created in Up have no foreign keys between them, so they can be dropped
            // in any order.
            migrationBuilder.DropTable(
                name: "announcement_broadcasts");

            migrationBuilder.DropTable(
                name: "expo_push_tokens");

            migrationBuilder.DropTable(
                name: "idempotency_records");

            migrationBuilder.DropTable(
                name: "push_subscriptions");

            migrationBuilder.DropTable(
                name: "user_notifications");

            // The index on ClientRef is removed before the column it covers. Dropping the column
            // discards every stored ClientRef value.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_ClientRef",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "sales_invoices");
        }
    }
}
