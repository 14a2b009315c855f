using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

// ReSharper disable once InconsistentNaming
public partial class PlanSmsAllowances2026Oct : Migration
{
}
