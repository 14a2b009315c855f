#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260619172409_AddSalesChannels")]
public partial class AddSalesChannels : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
