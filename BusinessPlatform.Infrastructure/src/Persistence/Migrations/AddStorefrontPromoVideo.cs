/*
 * Schema migration that adds three non-nullable promo columns to tutorial_videos in Up and drops
 * the same three in Down, so rolling back loses any values stored in them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261002085922_AddStorefrontPromoVideo")]
    public partial class AddStorefrontPromoVideo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that may hold rows needs a default, so every
            // existing video starts with false here.
            migrationBuilder.AddColumn<bool>(
                name: "IsStorefrontPromo",
                table: "tutorial_videos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "PromoAutoplay",
                table: "tutorial_videos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows receive the string "both", and maxLength mirrors the 256 in the column
            // type.
            migrationBuilder.AddColumn<string>(
                name: "PromoPlacement",
                table: "tutorial_videos",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                defaultValue: "both");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reapplying Up after this rollback restores only the defaults, not earlier values.
            migrationBuilder.DropColumn(
                name: "IsStorefrontPromo",
                table: "tutorial_videos");

            migrationBuilder.DropColumn(
                name: "PromoAutoplay",
                table: "tutorial_videos");

            migrationBuilder.DropColumn(
                name: "PromoPlacement",
                table: "tutorial_videos");
        }
    }
}
