/*
 * Maps storage lots, storage releases and a lot-linked index on consignment advances to PostgreSQL
 * tables. Check constraints guard bag counts and rates, and Configure is called with the context's
 * ModelBuilder while the model is built.
 */
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Storage;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class StorageModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<StorageLot>(e =>
        {
            e.ToTable("storage_lots");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Season).HasMaxLength(30);
            e.Property(x => x.Commodity).HasMaxLength(120);
            e.Property(x => x.Chamber).HasMaxLength(40);
            e.Property(x => x.Floor).HasMaxLength(40);
            e.Property(x => x.Rack).HasMaxLength(40);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.RatePerBag).HasPrecision(18, 2);

            // BagsBalance has no column, so it is neither stored nor usable in server-side query
            // filters.
            e.Ignore(x => x.BagsBalance); // computed

            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.ReceivedOn });
            e.HasIndex(x => new { x.BusinessId, x.Status, x.Season });
            // Concurrent edits to the same lot, such as two changes to BagsOut, are detected
            // through xmin, and the later save fails instead of overwriting.
            e.UseXminConcurrency();

            // The database rejects a lot with no bags in, a negative bags-out count, more bags out
            // than in, or a negative rate. For example, with BagsIn 100, BagsOut may be anywhere
            // from 0 to 100, and 101 fails.
            e.ToTable(t => t.HasCheckConstraint(
                "ck_storage_lot_bags", "\"BagsIn\" > 0 AND \"BagsOut\" >= 0 AND \"BagsOut\" <= \"BagsIn\" AND \"RatePerBag\" >= 0"));
        });

        b.Entity<StorageRelease>(e =>
        {
            e.ToTable("storage_releases");
            e.Property(x => x.RatePerBag).HasPrecision(18, 2);
            e.Property(x => x.Rent).HasPrecision(18, 2);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.StorageLotId });
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId });
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            // A release must move at least one bag, so zero-bag and negative releases are refused
            // by the database.
            e.ToTable(t => t.HasCheckConstraint("ck_storage_release_bags", "\"Bags\" > 0"));
        });

        // Partial index on advances linked to a storage lot.
        b.Entity<ConsignmentAdvance>(e =>
        {
            // Only advances tied to a storage lot are indexed, so looking up a lot's advances uses
            // this index while unlinked advances add no entries.
            e.HasIndex(x => new { x.BusinessId, x.StorageLotId })
             .HasFilter("\"StorageLotId\" IS NOT NULL");
        });
    }
}
