namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261117070824_GoldRateChanges")]
public partial class GoldRateChanges : Migration
{
	/// <summary>
	/// EF Core instantiates migrations by reflection, so a public parameterless constructor must
	/// remain.
	/// </summary>
	public GoldRateChanges()
	{
	}
}
