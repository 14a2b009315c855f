/*
 * Entity Framework Core migration that adds the blog_posts table on PostgreSQL through the Npgsql
 * provider. Up creates the table with its primary key and then two indexes on it, and Down drops
 * the table again. The migration id in the attribute places this step among the context's other
 * migrations. Text fields come in En and Bn pairs for the title, excerpt, body and cover alt text.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260906093000_AddBlogPosts")]
    public partial class AddBlogPosts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Cover, tags, author name and the update audit columns are nullable, and every other
            // column is required. A row that was never edited therefore keeps null UpdatedAtUtc
            // and UpdatedByUserId. PublishedOn stores a date with no time, while the audit stamps
            // use timestamp with time zone.
            migrationBuilder.CreateTable(
                name: "blog_posts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Slug = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    TitleEn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TitleBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ExcerptEn = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: false),
                    ExcerptBn = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: false),
                    BodyEn = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    BodyBn = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                    CoverUrl = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    CoverAltEn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CoverAltBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Category = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Tags = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    AuthorName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PublishedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    IsPublished = table.Column<bool>(type: "boolean", nullable: false),
                    IsFeatured = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // No database default is declared for Id, so every insert must supply the uuid
                    // value itself.
                    table.PrimaryKey("PK_blog_posts", x => x.Id);
                });

            // IsPublished leads this composite index, so a query that filters on IsPublished and
            // then ranges or sorts by PublishedOn can use both columns. A query on PublishedOn
            // alone cannot seek on this index.
            migrationBuilder.CreateIndex(
                name: "IX_blog_posts_IsPublished_PublishedOn",
                table: "blog_posts",
                columns: new[] { "IsPublished", "PublishedOn" });

            // A second row with an existing slug fails on insert or update. The comparison follows
            // the column's collation, which is case-sensitive by default, so "My-Post" and
            // "my-post" can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_blog_posts_Slug",
                table: "blog_posts",
                column: "Slug",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and key and deletes every stored post,
            // so data is lost if this migration is reverted.
            migrationBuilder.DropTable(
                name: "blog_posts");
        }
    }
}
