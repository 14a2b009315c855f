using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260611093423_AddProductServiceLocationWholesaleQty")]
    public partial class AddProductServiceLocationWholesaleQty : Migration
    {
    }
}
