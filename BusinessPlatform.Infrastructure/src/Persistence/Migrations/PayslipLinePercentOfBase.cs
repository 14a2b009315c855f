using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Aggiunge a pf_payslip_line la colonna PERCENT_OF_BASE (percentuale relativa
/// alla retribuzione di base del contratto), usata di nuovo per le voci
/// variabili di mese in mese: permette di calcolarne l'importo dal Dettaglio
/// Operazioni e di mostrare il dato anche per utenti senza accesso a
/// remunerazioni. Solo ADD COLUMN nullable.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261116162802_PayslipLinePercentOfBase")]
public partial class PayslipLinePercentOfBase : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable so existing rows need no backfill and the ADD COLUMN leaves current lines
        // untouched; null means the line has no percentage. numeric(18,4) stores exact decimals
        // with four fractional digits, for example 12.3456.
        migrationBuilder.AddColumn<decimal>(
            name: "DPL_PERCENT_OF_BASE",
            table: "pf_payslip_line",
            type: "numeric",
            precision: 18,
            scale: 4,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback drops every stored percentage, and running Up again will not restore them.
        migrationBuilder.DropColumn(
            name: "DPL_PERCENT_OF_BASE",
            table: "pf_payslip_line");
    }
}
