#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class DesktopHeartbeatNoIndex : Migration
{
}
