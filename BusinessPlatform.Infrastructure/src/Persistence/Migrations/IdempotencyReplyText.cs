using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115061159_IdempotencyReplyText")]
    public partial class IdempotencyReplyText : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // As text, the stored reply comes back exactly as written. As jsonb it was reparsed on
            // write, which drops whitespace, reorders keys and rejects any body that isn't JSON.
            migrationBuilder.AlterColumn<string>(
                name: "ResponseJson",
                table: "idempotency_records",
                type: "text",
                maxLength: 256,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "jsonb",
                oldMaxLength: 256);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Going back to jsonb reparses every stored reply, so a single row holding non-JSON
            // text stops the whole conversion.
            migrationBuilder.AlterColumn<string>(
                name: "ResponseJson",
                table: "idempotency_records",
                type: "jsonb",
                maxLength: 256,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "text",
                oldMaxLength: 256);
        }
    }
}
