using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

internal partial class AppDbContextModelSnapshot : ModelSnapshot
{
}
