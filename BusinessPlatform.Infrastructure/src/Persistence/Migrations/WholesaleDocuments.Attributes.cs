namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261012195535_WholesaleDocuments")]
public partial class WholesaleDocuments : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
