/*
 * Maps idempotency records to the idempotency_records table, storing the response JSON as
 * unbounded text.
 */
using BusinessPlatform.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class IdempotencyModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<IdempotencyRecord>(e =>
        {
            e.ToTable("idempotency_records");
            e.Property(x => x.Operation).HasMaxLength(64);
            e.Property(x => x.ResponseJson).HasColumnType("text");
            // A second insert with the same business and key fails in the database, even when the
            // requests run concurrently.
            e.HasIndex(x => new { x.BusinessId, x.Key }).IsUnique();
        });
    }
}
