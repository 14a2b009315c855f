using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818100959_AddReturnCapIndexesAndDocumentConcurrency")]
    public partial class AddReturnCapIndexesAndDocumentConcurrency : Migration
    {
    }
}
