/*
 * Maps the service, appointment, commission and job entities to PostgreSQL tables through EF
 * Core's fluent API. It sets table names, column lengths, decimal precision, check constraints and
 * indexes. Configure must be called with the context's ModelBuilder while the model is built, and
 * each entity block stands on its own. Several blocks use partial (filtered) indexes, written in
 * PostgreSQL quoted-identifier syntax, so that a uniqueness rule covers only some rows. The two
 * job entities also use the xmin system column for optimistic concurrency.
 */
using BusinessPlatform.Domain.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class ServicesModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<ServiceProvider>(e =>
        {
            e.ToTable("service_providers");
            e.Property(x => x.Code).HasMaxLength(32);
            e.Property(x => x.DefaultCommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.DefaultFee).HasPrecision(18, 2);
            // Code uniqueness holds only among rows that are not soft-deleted, so a deleted
            // provider's code can be reused by another provider in the same business.
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.IsActive });
            // Only providers linked to an employee are indexed, so rows without an EmployeeId add
            // no index entries.
            e.HasIndex(x => x.EmployeeId).HasFilter("\"EmployeeId\" IS NOT NULL");
        });

        b.Entity<ReferrerCommissionRule>(e =>
        {
            // These four properties are stored under column names without the Utc or User parts,
            // and LINQ queries on the property names are translated to these columns.
            e.Property(x => x.CreatedAtUtc).HasColumnName("CreatedAt");
            e.Property(x => x.CreatedByUserId).HasColumnName("CreatedById");
            e.Property(x => x.UpdatedAtUtc).HasColumnName("UpdatedAt");
            e.Property(x => x.UpdatedByUserId).HasColumnName("UpdatedById");
            e.ToTable("referrer_commission_rules");
            // Precision 7 with scale 4 allows values up to 999.9999, and the check constraint
            // below narrows this to 0–100. For example, 12.5 is accepted and 100.0001 is rejected.
            e.Property(x => x.Percent).HasPrecision(7, 4);
            e.ToTable(t => t.HasCheckConstraint("ck_referrer_rule_percent", "\"Percent\" >= 0 AND \"Percent\" <= 100"));
            // These two partial unique indexes allow one rule per provider and category, plus at
            // most one catch-all rule per provider with no category. A single index over all three
            // columns would not stop duplicate null-category rules, because PostgreSQL treats
            // NULLs as distinct in unique indexes.
            e.HasIndex(x => new { x.BusinessId, x.ProviderId, x.CategoryId })
             .IsUnique().HasFilter("\"CategoryId\" IS NOT NULL").HasDatabaseName("ux_referrer_rules_category");
            e.HasIndex(x => new { x.BusinessId, x.ProviderId })
             .IsUnique().HasFilter("\"CategoryId\" IS NULL").HasDatabaseName("ux_referrer_rules_any");
        });

        b.Entity<ServiceConsumable>(e =>
        {
            e.ToTable("service_consumables");
            e.Property(x => x.Qty).HasPrecision(18, 6);
            // WithMany() is called with no navigation, so Product has no collection of consumables
            // and the relation is reached only from this side.
            e.HasOne<BusinessPlatform.Domain.Catalog.Product>(x => x.ServiceProduct).WithMany().HasForeignKey(x => x.ServiceProductId);
            e.HasIndex(x => new { x.BusinessId, x.ServiceProductId });
        });

        b.Entity<CommissionPayout>(e =>
        {
            e.ToTable("commission_payouts");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.ProviderId });
        });

        b.Entity<CommissionReversal>(e =>
        {
            e.ToTable("commission_reversals");
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.ProviderId });
            e.HasIndex(x => new { x.BusinessId, x.SalesReturnId });
        });

        b.Entity<Appointment>(e =>
        {
            e.ToTable("appointments");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.ScheduledStartUtc });
            e.HasIndex(x => new { x.BusinessId, x.ProviderId, x.ScheduledStartUtc });
            e.HasIndex(x => new { x.BusinessId, x.Status });
            e.HasIndex(x => new { x.BusinessId, x.DeliveryDate });

            // These columns get a database default of 0. EF Core leaves a column out of the insert
            // when its value equals the CLR default 0, and the database then supplies the value.
            e.Property(x => x.Advance).HasPrecision(18, 2).HasDefaultValue(0m);
            e.Property(x => x.AdvanceSettled).HasPrecision(18, 2).HasDefaultValue(0m);

            e.Property(x => x.Device).HasMaxLength(200);
            e.Property(x => x.DeviceSerial).HasMaxLength(100);
            e.Property(x => x.Accessories).HasMaxLength(500);
            e.Property(x => x.Prescription).HasMaxLength(2000);
            e.Property(x => x.DiagnosticOnly).HasDefaultValue(false);
            e.Property(x => x.FreeFollowUp).HasDefaultValue(false);
                // Tokens are unique per business within one TokenDay, so the same token can recur
                // on another day. Rows without a token are not constrained.
                e.HasIndex(x => new { x.BusinessId, x.TokenDay, x.Token }).IsUnique().HasFilter("\"Token\" IS NOT NULL");
        });

        b.Entity<AppointmentLine>(e =>
        {
            e.ToTable("appointment_lines");
            e.Property(x => x.Qty).HasPrecision(18, 6);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasOne(x => x.Appointment).WithMany(a => a.Lines).HasForeignKey(x => x.AppointmentId);
            e.HasIndex(x => new { x.BusinessId, x.AppointmentId });
        });

        // Service job card
        b.Entity<BusinessPlatform.Domain.Jobs.ServiceJob>(e =>
        {
            e.ToTable("service_jobs");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Title).HasMaxLength(200);
            e.Property(x => x.LcNo).HasMaxLength(80);
            e.Property(x => x.BlNo).HasMaxLength(80);
            e.Property(x => x.BillOfEntryNo).HasMaxLength(80);
            e.Property(x => x.ContainerNos).HasMaxLength(500);
            e.Property(x => x.Port).HasMaxLength(120);
            e.Property(x => x.GoodsDescription).HasMaxLength(500);
            e.Property(x => x.Notes).HasMaxLength(1000);
            e.Property(x => x.CancelNote).HasMaxLength(500);
            // The status is persisted through a conversion to short, so the column holds a
            // smallint.
            e.Property(x => x.Status).HasConversion<short>();
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // ClientRef is unique within a business only when it is present, so any number of jobs
            // may lack one.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.OpenedOn });
            e.HasIndex(x => new { x.BusinessId, x.Status });
            // The xmin system column acts as a concurrency token. Saving a row that another
            // transaction changed after it was read fails with a concurrency exception instead of
            // overwriting that change.
            e.UseXminConcurrency();
        });

        b.Entity<BusinessPlatform.Domain.Jobs.JobDisbursement>(e =>
        {
            e.ToTable("job_disbursements");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Head).HasMaxLength(60);
            e.Property(x => x.VoucherNo).HasMaxLength(60);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.CancelNote).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.JobId, x.Status });
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            // Only disbursements already linked to a billed invoice get entries in this index.
            e.HasIndex(x => new { x.BusinessId, x.BilledInvoiceId }).HasFilter("\"BilledInvoiceId\" IS NOT NULL");
            e.UseXminConcurrency();
        });
    }
}
