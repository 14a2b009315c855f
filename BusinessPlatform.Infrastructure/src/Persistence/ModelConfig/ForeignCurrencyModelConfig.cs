/*
 * Maps the foreign-currency model onto EF Core for purchases, payments, letters of credit and
 * letter-of-credit steps, setting column lengths, decimal precisions, indexes and the
 * letter-to-step relation. Amounts use two decimal places and exchange rates six across all four
 * entities, so stored conversions round the same way everywhere. Configure only edits the
 * ModelBuilder it receives, so it takes effect when that builder builds the model.
 */
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// 4.8 — configuración EF del extranjero: montos `decimal(18,2)`, TC
/// `decimal(18,6)`, porcentaje del margen con precisión para
/// 2.5000% / 12.5000%, y las tablas de cartas y pasos. El resto de
/// los montos / TC de documento reutilizan las columnas ya existentes:
/// `Purchase.Currency/ExchangeRate` + `Purchase.ForeignTotal/ForeignPaid`,
/// `Payment.ForeignCurrency/ForeignAmount/ExchangeRate/FxDifference/FxAccountOut`.
/// </summary>
internal static class ForeignCurrencyModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Purchase>(e =>
        {
            e.Property(x => x.Currency).HasMaxLength(3);
            // Six decimal places keep a rate such as 17.123456 exactly, while the amounts it
            // converts stay at two.
            e.Property(x => x.ExchangeRate).HasPrecision(18, 6);
            e.Property(x => x.ForeignTotal).HasPrecision(18, 2);
            // Purchases inserted without a paid amount start at zero in the database.
            e.Property(x => x.ForeignPaid).HasPrecision(18, 2).HasDefaultValue(0m);
            // Compras nacionales (la mayoría) no tienen carta de crédito:
            // índice parcial.
            e.HasIndex(x => new { x.BusinessId, x.LetterOfCreditId }).HasFilter("\"LetterOfCreditId\" IS NOT NULL");
        });

        b.Entity<Payment>(e =>
        {
            e.Property(x => x.ForeignCurrency).HasMaxLength(3);
            e.Property(x => x.ForeignAmount).HasPrecision(18, 2);
            e.Property(x => x.ExchangeRate).HasPrecision(18, 6);
            // Payments inserted without a difference get zero from the database.
            e.Property(x => x.FxDifference).HasPrecision(18, 2).HasDefaultValue(0m);
            e.Property(x => x.FxAccountOut).HasPrecision(18, 2);
        });

        b.Entity<LetterOfCredit>(e =>
        {
            e.ToTable("letters_of_credit");
            e.Property(x => x.Number).HasMaxLength(60);
            e.Property(x => x.Currency).HasMaxLength(3);
            e.Property(x => x.AmountFc).HasPrecision(18, 2);
            // Precision 7, scale 4 allows up to 999.9999, so 12.5 is stored as 12.5000.
            e.Property(x => x.MarginPercent).HasPrecision(7, 4); // 2.5000 / 12.5000
            e.Property(x => x.MarginHeld).HasPrecision(18, 2);
            e.Property(x => x.Notes).HasMaxLength(500);
            // Letter numbers are unique within a business, and the same number may appear under
            // another business.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // The filter limits uniqueness to letters that have a client reference, so any number
            // of letters may leave it null.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Status, x.OpenedOn });
            e.HasIndex(x => new { x.BusinessId, x.SupplierId });
            // Los pasos son el desglose de la carta: se eliminan con ella.
            e.HasMany(x => x.Steps).WithOne(s => s.LetterOfCredit)
                .HasForeignKey(s => s.LetterOfCreditId)
                .OnDelete(DeleteBehavior.Cascade);
            // Maps the PostgreSQL xmin system column as a concurrency token, so saving a letter
            // changed by someone else since it was read throws DbUpdateConcurrencyException.
            e.UseXminConcurrency();
        });

        b.Entity<LetterOfCreditStep>(e =>
        {
            e.ToTable("letter_of_credit_steps");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.ForeignAmount).HasPrecision(18, 2);
            e.Property(x => x.ExchangeRate).HasPrecision(18, 6);
            e.Property(x => x.FxDifference).HasPrecision(18, 2);
            e.Property(x => x.MarginUsed).HasPrecision(18, 2);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.LetterOfCreditId });
            // Only steps linked to a payment are indexed, and the index is not unique.
            e.HasIndex(x => new { x.BusinessId, x.PaymentId }).HasFilter("\"PaymentId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
        });
    }
}
