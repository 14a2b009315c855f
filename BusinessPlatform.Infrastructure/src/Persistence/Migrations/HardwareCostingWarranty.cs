#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261017084115_HardwareCostingWarranty")]
    public partial class HardwareCostingWarranty : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
