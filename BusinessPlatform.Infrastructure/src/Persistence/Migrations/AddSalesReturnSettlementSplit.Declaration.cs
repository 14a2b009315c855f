using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class AddSalesReturnSettlementSplit : Migration
{
}
