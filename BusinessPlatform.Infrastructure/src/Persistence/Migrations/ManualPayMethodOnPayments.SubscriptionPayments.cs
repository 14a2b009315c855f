using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// ManualPayMethodOnPayments.cs beside this file updates
    /// "VendorBillingProfiles"/"VendorPayments" tables that this database does not have, so it
    /// stays out of the build; the manual pay method columns of subscription_payments are added
    /// here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260927140403_ManualPayMethodOnPayments")]
    public partial class ManualPayMethodOnPayments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "MethodKey",
                table: "subscription_payments",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "MethodLabel",
                table: "subscription_payments",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MethodKey",
                table: "subscription_payments");

            migrationBuilder.DropColumn(
                name: "MethodLabel",
                table: "subscription_payments");
        }
    }
}
