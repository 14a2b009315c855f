/*
 * Rewrites the Name column of seven rows, keyed by Id 1 through 7, in the LabelVariant table of
 * the tenant schema. Up sets each name to a text ending in an exclamation mark, and Down writes
 * the same texts back without it. Each step is a separate single-row UpdateData keyed on Id, so
 * the steps do not depend on each other's order. The Migration attribute id places this change in
 * the migration sequence for AppDbContext.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260929204554_LabelVariantNamesWithAttributes")]
    public partial class LabelVariantNamesWithAttributes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each UpdateData changes only the Name of the row whose Id equals keyValue, and
            // leaves other columns and rows as they are. For Id 1 the new value is the Down value
            // for Id 1 with an exclamation mark appended.
            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 1,
                column: "Name",
                value: "خطا!");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 2,
                column: "Name",
                value: "موفق!");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 3,
                column: "Name",
                value: "هشدار!");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 4,
                column: "Name",
                value: "نکته!");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 5,
                column: "Name",
                value: "پدیده!");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 6,
                column: "Name",
                value: "مهم!");

            // Id 7 is the last row touched, so a LabelVariant row with any other Id keeps whatever
            // name it already has.
            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 7,
                column: "Name",
                value: "مجاز!");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up row for row. For each Id it writes the Up value without its final
            // exclamation mark, so a name change must be made in both methods to keep them
            // matched.
            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 1,
                column: "Name",
                value: "خطا");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 2,
                column: "Name",
                value: "موفق");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 3,
                column: "Name",
                value: "هشدار");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 4,
                column: "Name",
                value: "نکته");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 5,
                column: "Name",
                value: "پدیده");

            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 6,
                column: "Name",
                value: "مهم");

            // Down writes fixed texts and does not read the current names. A name that was edited
            // by hand after Up ran is therefore also overwritten when the migration is rolled
            // back.
            migrationBuilder.UpdateData(
                schema: "tenant",
                table: "LabelVariant",
                keyColumn: "Id",
                keyValue: 7,
                column: "Name",
                value: "مجاز");
        }
    }
}
