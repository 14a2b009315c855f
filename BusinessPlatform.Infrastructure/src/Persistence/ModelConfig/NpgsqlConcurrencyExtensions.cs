/*
 * Maps PostgreSQL's xmin system column as an optimistic concurrency token.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class NpgsqlConcurrencyExtensions
{
    public static EntityTypeBuilder<T> UseXminConcurrency<T>(this EntityTypeBuilder<T> builder) where T : class
    {
        // EF then checks xmin on update and throws on mismatch.
        builder.Property<uint>("xmin").IsRowVersion();
        return builder;
    }
}
