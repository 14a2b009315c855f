#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260620123041_AddPosChangeAndChannelInfo")]
public partial class AddPosChangeAndChannelInfo : Migration
{
}
