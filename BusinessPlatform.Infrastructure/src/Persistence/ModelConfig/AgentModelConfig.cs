/*
 * Maps agent transactions to one table. Every money column is stored with precision 18 and scale
 * 4. Indexes scoped by BusinessId serve lookups by party and date, by date, and by kind.
 */
using BusinessPlatform.Domain.Agent;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Agent(収納代行)ドメイン。<see cref="AgentTransaction"/> の番号は事業内で一意、
/// <c>ClientRef</c> で作成を冪等化する。
/// </summary>
internal static class AgentModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<AgentTransaction>(e =>
        {
            e.ToTable("agent_transactions");
            e.Property(x => x.Number).HasMaxLength(40);
            // Precision 18 with scale 4 allows 14 digits before the point and 4 after, so
            // 12345.6789 fits exactly but a fifth decimal place does not.
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.Property(x => x.Fee).HasPrecision(18, 4);
            e.Property(x => x.CashFee).HasPrecision(18, 4);
            e.Property(x => x.Due).HasPrecision(18, 4);
            e.Property(x => x.CustomerDiscount).HasPrecision(18, 4);
            e.Property(x => x.DsrDue).HasPrecision(18, 4);
            e.Property(x => x.DsrCharge).HasPrecision(18, 4);
            e.Property(x => x.DeferredCommission).HasPrecision(18, 4);
            e.Property(x => x.CustomerMsisdn).HasMaxLength(32);
            // Only transactions linked to a party are indexed, ordered so one party's history can
            // be read by date.
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date }).HasFilter("\"PartyId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.Kind });
            // The filter lets any number of rows have no ClientRef, while a repeated non-null
            // ClientRef within one business is rejected.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef })
                .HasFilter("\"ClientRef\" IS NOT NULL").IsUnique();
        });
    }
}
