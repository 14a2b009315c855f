#pragma warning disable CS1591

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261008020117_SmsLogs")]
    public partial class SmsLogs : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
