#pragma warning disable CA1861

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddOutreachChannelsAndLanguage : Migration
    {
    }
}
#pragma warning restore CA1861
