/*
 * Maps courier shipments, per-provider courier accounts and file import batches to PostgreSQL
 * tables with text limits and per-business indexes. A shipment is identified by business, courier
 * and ConsignmentKey, and each import batch links to the shipments whose ImportBatchId points to
 * it.
 */
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class CourierModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<CourierConsignment>(e =>
        {
            e.ToTable("courier_consignments");
            e.Property(x => x.ConsignmentNo).HasMaxLength(64);
            e.Property(x => x.ConsignmentKey).HasMaxLength(64).IsRequired();
            e.Property(x => x.TrackingCode).HasMaxLength(64);
            e.Property(x => x.InvoiceNo).HasMaxLength(64);
            e.Property(x => x.RecipientName).HasMaxLength(120);
            e.Property(x => x.PhoneRaw).HasMaxLength(32);
            e.Property(x => x.PhoneNormalized).HasMaxLength(32);
            e.Property(x => x.Address).HasMaxLength(500);
            e.Property(x => x.District).HasMaxLength(80);
            e.Property(x => x.Thana).HasMaxLength(80);
            e.Property(x => x.RawStatus).HasMaxLength(120);
            e.Property(x => x.ApprovalStatus).HasMaxLength(120);
            e.Property(x => x.PaymentStatus).HasMaxLength(120);
            e.Property(x => x.Rider).HasMaxLength(120);
            e.Property(x => x.Note).HasMaxLength(500);

            // Inserting a second shipment with the same business, courier and key fails with a
            // unique violation instead of creating a duplicate row.
            e.HasIndex(x => new { x.BusinessId, x.Courier, x.ConsignmentKey }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.OrderedAt });
            e.HasIndex(x => new { x.BusinessId, x.Outcome });
            e.HasIndex(x => new { x.BusinessId, x.Courier });
            e.HasIndex(x => new { x.BusinessId, x.PhoneNormalized });
            e.HasIndex(x => new { x.BusinessId, x.District });
            // These filtered indexes skip rows where the optional reference is null; their filters
            // name quoted columns, so renaming a property means updating the string.
            e.HasIndex(x => new { x.BusinessId, x.InvoiceNo }).HasFilter("\"InvoiceNo\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.TrackingCode }).HasFilter("\"TrackingCode\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.ImportBatchId });
            e.HasIndex(x => new { x.BusinessId, x.MatchedInvoiceId }).HasFilter("\"MatchedInvoiceId\" IS NOT NULL");
        });

        b.Entity<CourierAccount>(e =>
        {
            e.ToTable("courier_accounts");
            // Stored ciphertext is limited to 4000 characters, and the database rejects longer
            // values.
            e.Property(x => x.CredentialsCipher).HasMaxLength(4000);
            e.Property(x => x.WebhookToken).HasMaxLength(64);
            e.Property(x => x.Balance).HasPrecision(18, 2);
            // A business can hold only one account per provider.
            e.HasIndex(x => new { x.BusinessId, x.Provider }).IsUnique();
        });

        b.Entity<CourierImportBatch>(e =>
        {
            e.ToTable("courier_import_batches");
            e.Property(x => x.FileName).HasMaxLength(200);
            e.Property(x => x.Error).HasMaxLength(1000);
            e.Property(x => x.ReportJson).HasMaxLength(16000);
            e.HasIndex(x => new { x.BusinessId, x.Courier, x.Status });
            // Shipments have no navigation back to their batch; the link is the ImportBatchId
            // foreign key, which is also indexed with BusinessId on the shipment table.
            e.HasMany(x => x.Consignments).WithOne().HasForeignKey(x => x.ImportBatchId);
        });
    }
}
