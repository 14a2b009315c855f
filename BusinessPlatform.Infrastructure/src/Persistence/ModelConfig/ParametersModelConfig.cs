/*
 * Maps lookup values to the lookups table. One index lists a type's values by SortOrder. Names are
 * unique within a type among rows that are not soft-deleted.
 */
using BusinessPlatform.Domain.Parameters;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// القيم المرجعية المتشعبة.
internal static class ParametersModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Lookup>(e =>
        {
            e.ToTable("lookups");
            e.Property(x => x.Type).HasMaxLength(64);
            e.Property(x => x.Code).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.Type, x.SortOrder });
            e.HasIndex(x => new { x.BusinessId, x.Type, x.Name }).IsUnique()
                .HasFilter("\"IsDeleted\" = false");
        });
    }
}
