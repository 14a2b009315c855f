#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class LotReceivedOn : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
