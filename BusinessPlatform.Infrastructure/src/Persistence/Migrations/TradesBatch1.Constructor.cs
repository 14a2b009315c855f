/*
 * Gives this EF Core migration class an empty public parameterless constructor.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class TradesBatch1 : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, which needs a parameterless constructor.
    /// </summary>
    public TradesBatch1() { }
}
