/*
 * Maps the desktop licensing, device activation, sync, payment and release entities onto
 * PostgreSQL tables with Entity Framework Core. Configure takes the model builder and sets, for
 * each entity, its table name, string column lengths, column defaults, keys, relationships and
 * indexes. Several unique indexes carry raw SQL filters. These filters enforce uniqueness only on
 * a subset of rows, such as live activations or confirmable payment references.
 */
using BusinessPlatform.Domain.Desktop;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class DesktopModelConfig
{
    /// <summary>
    /// Each Entity block stands on its own, so the order of the blocks does not change the
    /// resulting model.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        b.Entity<DesktopLicense>(e =>
        {
            e.ToTable("desktop_licenses");
            e.Property(x => x.KeyHash).HasMaxLength(64);
            // A second license with an existing KeyHash is rejected by the database when
            // SaveChanges runs, not earlier by EF.
            e.HasIndex(x => x.KeyHash).IsUnique();
            // One trial per business (Product=Desktop). Partial unique index: a legacy / POS / third-party
            // desktop key has no owner, and a retired trial's owner link must free up so a fresh download
            // can mint a replacement.
            e.HasIndex(x => x.OwnerUserId).IsUnique()
                .HasFilter("\"OwnerUserId\" IS NOT NULL AND \"Kind\" = 1");
            // With a database default, EF leaves the column out of the INSERT when the property
            // holds its CLR default, and the database then stores Key.
            e.Property(x => x.Kind).HasDefaultValue(DesktopLicenseKind.Key);
            e.Property(x => x.KeyHint).HasMaxLength(8);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.CustomerPhone).HasMaxLength(32);
            e.Property(x => x.CustomerEmail).HasMaxLength(200);
            e.Property(x => x.OrderRef).HasMaxLength(100);
            e.Property(x => x.Notes).HasMaxLength(2000);
            e.Property(x => x.PlanCode).HasMaxLength(32);
            e.Property(x => x.RevocationReason).HasMaxLength(500);
            // text[] is a PostgreSQL array column type, which ties this mapping to that provider.
            e.Property(x => x.Entitlements).HasColumnType("text[]");
            e.HasMany(x => x.Activations).WithOne(x => x.License).HasForeignKey(x => x.LicenseId);
        });

        b.Entity<DesktopActivation>(e =>
        {
            e.ToTable("desktop_activations");
            e.Property(x => x.DeviceId).HasMaxLength(64);
            e.Property(x => x.FingerprintHash).HasMaxLength(64);
            e.Property(x => x.DeviceName).HasMaxLength(120);
            // An activation saved with SeriesCode or Platform left null gets "PC1" or "windows"
            // from the database default.
            e.Property(x => x.SeriesCode).HasMaxLength(8).HasDefaultValue("PC1");
            e.Property(x => x.Platform).HasMaxLength(16).HasDefaultValue("windows");
            e.Property(x => x.AppVersion).HasMaxLength(32);
            e.Property(x => x.OsVersion).HasMaxLength(120);
            e.Property(x => x.DeactivationReason).HasMaxLength(200);
            // IsActive is not stored, so a LINQ query that filters on it cannot be translated to
            // SQL.
            e.Ignore(x => x.IsActive);
            // Only rows with no DeactivatedAtUtc count, so a device has at most one live
            // activation per license but keeps its deactivated rows and can be activated again.
            e.HasIndex(x => new { x.LicenseId, x.DeviceId })
                .IsUnique().HasFilter("\"DeactivatedAtUtc\" IS NULL");
        });

        b.Entity<SyncDeviceStatus>(e =>
        {
            e.ToTable("sync_device_status");
            // The composite key gives one status row per device in each business, so a second
            // report for the same pair must update that row.
            e.HasKey(x => new { x.BusinessId, x.DeviceId });
            e.Property(x => x.DeviceId).HasMaxLength(64);
            e.Property(x => x.DeviceName).HasMaxLength(120);
        });

        b.Entity<DesktopManagedBusiness>(e =>
        {
            e.ToTable("desktop_managed_businesses");
            // A business appears at most once, while one license may manage several businesses
            // through the non-unique LicenseId index.
            e.HasIndex(x => x.BusinessId).IsUnique();
            e.HasIndex(x => x.LicenseId);
            e.Property(x => x.Mode).HasDefaultValue(DesktopSyncMode.Exclusive);
            e.Property(x => x.Health).HasMaxLength(32);
            e.Property(x => x.HealthReason).HasMaxLength(300);
            e.Property(x => x.HeartbeatAppVersion).HasMaxLength(32);
            e.Property(x => x.HeartbeatDeviceName).HasMaxLength(120);
        });

        b.Entity<DesktopLinkBackup>(e =>
        {
            e.ToTable("desktop_link_backups");
            // Both indexes are non-unique, so a business can hold many backups, and lookups by
            // business or by time avoid a full scan.
            e.HasIndex(x => x.BusinessId);
            e.HasIndex(x => x.TakenAtUtc);
        });

        b.Entity<DesktopLicensePayment>(e =>
        {
            e.ToTable("desktop_license_payments");
            // Amounts are stored with two decimals, for example 1499.50, and allow up to sixteen
            // digits before the point.
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.DiscountAmount).HasPrecision(18, 2);
            e.Property(x => x.CouponCode).HasMaxLength(64);
            e.Property(x => x.DiscountLabel).HasMaxLength(80);
            e.Property(x => x.Method).HasMaxLength(64);
            e.Property(x => x.MethodLabel).HasMaxLength(120);
            e.Property(x => x.CurrencyCode).HasMaxLength(8);
            e.Property(x => x.Reference).HasMaxLength(64);
            e.Property(x => x.SenderNumber).HasMaxLength(32);
            e.Property(x => x.PlanCode).HasMaxLength(32);
            // "desktop" (license-sale checkout) or "pos_renewal" (third-party POS subscription renewal);
            // drives which activation path confirming this payment triggers.
            e.Property(x => x.Product).HasMaxLength(16).HasDefaultValue("desktop");
            e.Property(x => x.CustomerName).HasMaxLength(120);
            e.Property(x => x.CustomerPhone).HasMaxLength(32);
            e.Property(x => x.CustomerEmail).HasMaxLength(200);
            e.Property(x => x.DeviceId).HasMaxLength(64);
            e.Property(x => x.FingerprintHash).HasMaxLength(64);
            e.Property(x => x.ClaimSecretHash).HasMaxLength(64);
            e.Property(x => x.AttributionJson).HasMaxLength(2000);
            // Deleting a license keeps its payments and sets their LicenseId to null; WithMany()
            // gives the license no payment collection.
            e.HasOne(x => x.License).WithMany().HasForeignKey(x => x.LicenseId).OnDelete(DeleteBehavior.SetNull);
            // Supports listing payments of one status in submission order.
            e.HasIndex(x => new { x.Status, x.SubmittedAtUtc });
            e.HasIndex(x => x.LicenseId);
            // Pre-issue (unbound) checkouts reference a transaction instead of a license; the partial unique
            // index backstops "one transaction id can only ever confirm once" the way FK+DISTINCT can't for
            // a nullable FK. Complimentary grants (admin/coupon) never collide with a real bKash id anyway.
            e.HasIndex(x => x.Reference).IsUnique().HasFilter("\"Reference\" IS NOT NULL AND \"Status\" <> 2 AND \"IsComplimentary\" = false");
        });

        b.Entity<DesktopRelease>(e =>
        {
            e.ToTable("desktop_releases");
            e.Property(x => x.Flavor).HasMaxLength(16);
            e.Property(x => x.Version).HasMaxLength(32);
            e.Property(x => x.Channel).HasMaxLength(16);
            e.Property(x => x.FileKey).HasMaxLength(300);
            e.Property(x => x.FileName).HasMaxLength(200);
            e.Property(x => x.Sha512).HasMaxLength(100);
            e.Property(x => x.NotesEn).HasMaxLength(4000);
            e.Property(x => x.NotesBn).HasMaxLength(4000);
            e.Property(x => x.StoreUrl).HasMaxLength(500);
            // A version string can repeat across flavors or channels, but not within the same
            // flavor and channel.
            e.HasIndex(x => new { x.Flavor, x.Channel, x.Version }).IsUnique();
            // Composite index for the public update-feed read, which filters Flavor, Channel and IsPublished;
            // PublishedAtUtc trails so the matching rows come back in publish order without a sort.
            e.HasIndex(x => new { x.Flavor, x.Channel, x.IsPublished, x.PublishedAtUtc });
        });

        b.Entity<DesktopChangeLogEntry>(e =>
        {
            e.ToTable("desktop_change_log");
            // The key is the table and row pair, so a later change to the same row has to
            // overwrite its entry rather than add a new one.
            e.HasKey(x => new { x.TableName, x.RowId });
            e.Property(x => x.TableName).HasMaxLength(128);
            // Supports reading one business's changes grouped by transaction id.
            e.HasIndex(x => new { x.BusinessId, x.TxId });
        });

        b.Entity<DesktopSyncReceipt>(e =>
        {
            e.ToTable("desktop_sync_receipts");
            // Storing a second receipt for the same business, command and part fails, so a
            // replayed command part is detected at insert.
            e.HasIndex(x => new { x.BusinessId, x.CommandId, x.Part }).IsUnique();
            // Supports reading one business's receipts by the time they were applied.
            e.HasIndex(x => new { x.BusinessId, x.AppliedAtUtc });
        });
    }
}
