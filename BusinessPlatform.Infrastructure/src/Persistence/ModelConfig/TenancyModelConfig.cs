using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for the tenancy + membership + per-user state
/// tables.
/// </summary>
internal static class TenancyModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Business>(e =>
        {
            e.ToTable("businesses");
            // OwnerUserId is indexed so a user's businesses resolve quickly.
            e.HasIndex(x => x.OwnerUserId);
            e.HasIndex(x => x.Name);
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.Property(x => x.CountryCode).HasMaxLength(2);
            // Precision 7, scale 4 stores rates up to 999.9999, for example 15.0000.
            e.Property(x => x.DefaultTaxRate).HasPrecision(7, 4);
            // Public storefront: a unique per-shop slug, plus location.
            // District is indexed alongside Thana; both filtered indexes
            // exclude the rows without a slug.
            e.Property(x => x.PublicSlug).HasMaxLength(60);
            // The filter leaves businesses without a slug out of the unique index, so any number
            // of them can store null, while two shops can never share the same slug.
            e.HasIndex(x => x.PublicSlug).IsUnique()
                .HasFilter("\"PublicSlug\" IS NOT NULL");
            e.Property(x => x.District).HasMaxLength(60);
            e.Property(x => x.Thana).HasMaxLength(80);
            e.Property(x => x.Area).HasMaxLength(120);
            // Indexes location only for businesses that have a slug. Queries must repeat the
            // PublicSlug IS NOT NULL condition, or the planner cannot use this partial index.
            e.HasIndex(x => new { x.District, x.Thana })
                .HasFilter("\"PublicSlug\" IS NOT NULL");
            // Soft-deleted businesses are hidden from every query unless IgnoreQueryFilters is
            // used; the unique slug index still counts their slugs.
            e.HasQueryFilter(x => !x.IsDeleted);
        });

        b.Entity<BusinessMember>(e =>
        {
            e.ToTable("business_members");
            // Allows one membership row per user per business; the single-column index below
            // serves lookups by user across businesses.
            e.HasIndex(x => new { x.BusinessId, x.AegisUserId }).IsUnique();
            e.HasIndex(x => x.AegisUserId);
        });

        b.Entity<BusinessSetting>(e =>
        {
            e.ToTable("business_settings");
            e.HasIndex(x => new { x.BusinessId, x.Key }).IsUnique();
            // Bounded so a setting value can't grow without limit.
            e.Property(x => x.Value).HasMaxLength(4000);
        });

        b.Entity<UserPreference>(e =>
        {
            e.ToTable("user_preferences");
            e.HasIndex(x => new { x.BusinessId, x.AegisUserId }).IsUnique();
            e.Property(x => x.Preferences).HasColumnType("jsonb");
        });
    }
}
