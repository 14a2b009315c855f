#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260608055456_InitialCreate")]
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
