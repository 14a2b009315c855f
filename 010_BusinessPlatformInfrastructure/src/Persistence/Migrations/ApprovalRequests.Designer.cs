using System.Collections.Generic;
using BusinessPlatform.Domain.Requests;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using IReadOnlyDictionaryString_JsonElement = System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.JsonElement>;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class ApprovalRequests : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "approval_requests");
        }
    }
}
