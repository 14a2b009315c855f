using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // EF migrations use multi-dimensional arrays by design
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class DemoSessions : Migration
{
}
