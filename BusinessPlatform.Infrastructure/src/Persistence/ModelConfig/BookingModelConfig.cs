/*
 * Maps bookable resources and their bookings onto PostgreSQL tables. Resource codes and booking
 * numbers are unique within each business, and further indexes serve the common per-business
 * lookups.
 */
using BusinessPlatform.Domain.Booking;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for bookable resources (rooms, seats, vehicles) and their bookings.
/// </summary>
internal static class BookingModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<BookableResource>(e =>
        {
            e.ToTable("bookable_resources");
            e.Property(x => x.Code).HasMaxLength(40);
            e.Property(x => x.Name).HasMaxLength(200);
            // A deleted resource frees its code.
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = FALSE");
        });

        b.Entity<Booking>(e =>
        {
            e.ToTable("bookings");
            e.Property(x => x.Number).HasMaxLength(40);
            // This index has no filter, so a booking number stays taken for as long as its row
            // exists.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // Finds a resource's bookings ordered by check-in, scoped to one business.
            e.HasIndex(x => new { x.BusinessId, x.ResourceId, x.CheckIn });
            e.HasIndex(x => new { x.BusinessId, x.PartyId });
            // Rows that have no series are left out of this partial index, so it only holds
            // bookings that belong to a series.
            e.HasIndex(x => new { x.BusinessId, x.SeriesId }).HasFilter("\"SeriesId\" IS NOT NULL");
            e.Property(x => x.Notes).HasMaxLength(1000);
            e.Property(x => x.SeatNos).HasMaxLength(200);
        });
    }
}
