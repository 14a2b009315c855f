using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for a business's Google Drive backup link.
/// </summary>
internal static class BackupModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<GoogleDriveLink>(e =>
        {
            e.ToTable("google_drive_links");
            // One Drive link per business.
            e.HasIndex(x => x.BusinessId).IsUnique();
            // The backup worker picks the links that are due.
            e.HasIndex(x => x.NextAttemptAtUtc);
            e.Property(x => x.AccountEmail).HasMaxLength(256);
            e.Property(x => x.FolderId).HasMaxLength(200);
            e.Property(x => x.RefreshTokenProtected).HasMaxLength(4000);
            e.Property(x => x.LastError).HasMaxLength(1000);
        });
    }
}
