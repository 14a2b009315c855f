namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class CampaignWhatsApp : Microsoft.EntityFrameworkCore.Migrations.Migration {
}
