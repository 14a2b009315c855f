using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261101151505_UserLastActive")]
public partial class UserLastActive : Migration;
