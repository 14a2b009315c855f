using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261008143752_LicenceOffers")]
    public partial class LicenceOffers : Migration
    {
    }
}
