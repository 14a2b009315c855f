namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class OpenOrders() : Migration();
