/*
 * Schema migration that adds an optional role name column to the business member table on upgrade
 * and removes it again on rollback, so Up and Down mirror each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260612120541_AddMemberRoleName")]
    public partial class AddMemberRoleName : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and simply get null; maxLength 256
            // matches the column's varchar(256) type.
            migrationBuilder.AddColumn<string>(
                name: "RoleName",
                table: "business_members",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every role name stored in this column.
            migrationBuilder.DropColumn(
                name: "RoleName",
                table: "business_members");
        }
    }
}
