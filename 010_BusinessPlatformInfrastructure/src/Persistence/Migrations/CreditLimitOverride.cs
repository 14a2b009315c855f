namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261019052755_CreditLimitOverride")]
public partial class CreditLimitOverride : Migration {
}
