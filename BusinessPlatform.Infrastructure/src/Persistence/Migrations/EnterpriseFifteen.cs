using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Ajusta los topes del plan Enterprise: sucursales de 10 a 15, dispositivos
    /// de 25 a 30, y por plataforma 15 de escritorio (antes 5) y 15 de móvil
    /// (antes 10). Sólo se ajusta donde el tope seguía en la cota antigua, para
    /// no pisar valores que se hayan configurado a mano.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007211145_EnterpriseFifteen")]
    public partial class EnterpriseFifteen : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is compared with its old value on its own, so a customised limit stays
            // as set while the others still rise. Rerunning does nothing, since no new value
            // equals an old one. No enterprise row means no change.
            migrationBuilder.Sql(@"UPDATE plans SET
  ""MaxDevices"" = CASE WHEN ""MaxDevices"" = 25 THEN 30 ELSE ""MaxDevices"" END,
  ""MaxBranches"" = CASE WHEN ""MaxBranches"" = 10 THEN 15 ELSE ""MaxBranches"" END,
  ""SubscriptionDesktopDevices"" = CASE WHEN ""SubscriptionDesktopDevices"" = 5 THEN 15 ELSE ""SubscriptionDesktopDevices"" END,
  ""SubscriptionMobileDevices"" = CASE WHEN ""SubscriptionMobileDevices"" = 10 THEN 15 ELSE ""SubscriptionMobileDevices"" END
WHERE ""Code"" = 'enterprise';");
        }

        /// <summary>
        /// Raised limits stay after rollback, as rows already at the new values can't be told apart
        /// from changed ones.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
