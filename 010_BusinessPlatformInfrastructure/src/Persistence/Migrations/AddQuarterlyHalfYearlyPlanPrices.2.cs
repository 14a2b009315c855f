using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260923184505_AddQuarterlyHalfYearlyPlanPrices")]
    public partial class AddQuarterlyHalfYearlyPlanPrices : Migration
    {
    }
}
