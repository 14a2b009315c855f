/*
 * Maps parties, per-party item prices, waivers with their allocations, and a reward points ledger.
 * Every index leads with BusinessId. Waivers own a one-to-many link to their allocations, and
 * parties carry xmin concurrency.
 */
using BusinessPlatform.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// الأطراف (العملاء/الموردون) والتسويات.
internal static class PartiesModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Party>(e =>
        {
            e.ToTable("parties");
            e.Property(x => x.Phone).HasMaxLength(32);
            e.Property(x => x.WhatsApp).HasMaxLength(32);
            // The normalized phone is capped at 16 characters, while the raw Phone and WhatsApp
            // fields allow 32.
            e.Property(x => x.PhoneNormalized).HasMaxLength(16);
            e.HasIndex(x => new { x.BusinessId, x.Kind });
            e.HasIndex(x => new { x.BusinessId, x.Name });
            e.HasIndex(x => new { x.BusinessId, x.Phone });
            // رقم هاتف موحّد فريد لمنع التكرار (فهرس جزئي، null مسموح).
            e.HasIndex(x => new { x.BusinessId, x.PhoneNormalized }).IsUnique()
                .HasFilter("\"PhoneNormalized\" IS NOT NULL AND \"IsDeleted\" = false");
            // LastActivityOn is indexed per business.
            e.HasIndex(x => new { x.BusinessId, x.LastActivityOn });
            // Parties with a zero balance are left out, so this index holds only parties with a
            // nonzero balance.
            e.HasIndex(x => new { x.BusinessId, x.Balance })
                .HasFilter("\"Balance\" <> 0");
            e.Property(x => x.Note).HasMaxLength(500);
            // وعد الدفع: فهرس جزئي للموعد.
            e.HasIndex(x => new { x.BusinessId, x.PromiseDate })
                .HasFilter("\"PromiseDate\" IS NOT NULL");
            // The xmin token makes a save from a stale copy of the party throw a concurrency
            // exception rather than overwrite it.
            e.UseXminConcurrency();
        });

        b.Entity<PartyItemRate>(e =>
        {
            e.ToTable("party_item_rates");
            // سعر خاص لكل طرف وصنف/تنويع: فهرسان فريدان جزئيان لأن NULL
            // لا يُعدّ مكرراً في الفهرس الفريد.
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.ProductId }).IsUnique()
                .HasFilter("\"VariantId\" IS NULL");
            // Example: two rows for party 5 and product 9 with no variant collide on the first
            // index, while variants 3 and 4 of that product each get their own row here.
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.ProductId, x.VariantId }).IsUnique()
                .HasFilter("\"VariantId\" IS NOT NULL");
        });

        b.Entity<PartyWaiver>(e =>
        {
            e.ToTable("party_waivers");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Note).HasMaxLength(500);
            // Waiver numbers have no filter, so they stay unique per business across all rows.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            // WithOne() has no navigation back, so an allocation reaches its waiver only through
            // PartyWaiverId.
            e.HasMany(x => x.Allocations).WithOne().HasForeignKey(a => a.PartyWaiverId);
        });

        b.Entity<PartyWaiverAllocation>(e =>
        {
            e.ToTable("party_waiver_allocations");
            e.HasIndex(x => new { x.BusinessId, x.PartyWaiverId });
            // Lets allocations be looked up by the type and id of the document they target.
            e.HasIndex(x => new { x.BusinessId, x.TargetType, x.TargetDocumentId });
        });

        b.Entity<RewardPointsLedger>(e =>
        {
            e.ToTable("reward_points_ledger");
            // Indexes ledger rows per party by Date.
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
        });
    }
}
