using BusinessPlatform.Domain.Media;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Maps uploaded media to PostgreSQL; every asset is scoped by BusinessId, which leads both
/// indexes.
/// </summary>
internal static class MediaModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<MediaAsset>(e =>
        {
            e.ToTable("media_assets");
            e.Property(x => x.StorageKey).HasMaxLength(512);
            e.Property(x => x.Url).HasMaxLength(1024);
            e.Property(x => x.FileName).HasMaxLength(512);
            e.Property(x => x.ContentType).HasMaxLength(128);
            // Stored as jsonb, so the column must hold valid JSON; a malformed string fails on
            // insert rather than being stored as text.
            e.Property(x => x.VariantsJson).HasColumnType("jsonb");
            e.Property(x => x.OwnerType).HasMaxLength(64);

            // Serves per-business listings filtered by kind; BusinessId first lets it also cover
            // business-only lookups.
            e.HasIndex(x => new { x.BusinessId, x.Kind });
            // Listing the assets attached to one owner — the orphan-retirement
            // pass uses this to find a MenuItem's photos when it rewrites the
            // menu, and the admin gallery uses it to count usage.
            e.HasIndex(x => new { x.BusinessId, x.OwnerType, x.OwnerId });
        });
    }
}
