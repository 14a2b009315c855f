/*
 * Maps user profiles and email verification tokens to their tables, with unique keys on the user
 * and the token hash and plain lookup indexes on email and phone.
 */
using BusinessPlatform.Domain.Accounts;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Accounts コンテキストのエンティティ設定(<see cref="AccountProfile"/> / <see cref="EmailVerificationToken"/>)。
/// </summary>
internal static class AccountsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<AccountProfile>(e =>
        {
            e.ToTable("account_profiles");

            // A user can have at most one profile.
            e.HasIndex(x => x.UserId).IsUnique();
            e.HasIndex(x => x.Email);

            // 派生プロパティは永続化しない。
            e.Ignore(x => x.IsEmailVerified);
            e.Ignore(x => x.IsPhoneVerified);
            e.Ignore(x => x.IsVerified);

            e.Property(x => x.Phone).HasMaxLength(40);
            // Partial and non-unique: profiles without a phone are not indexed, and several
            // profiles may share a number.
            e.HasIndex(x => x.Phone).HasFilter("\"Phone\" IS NOT NULL");
            e.Property(x => x.PreferredLocale).HasMaxLength(10);
        });

        b.Entity<EmailVerificationToken>(e =>
        {
            e.ToTable("email_verification_tokens");
            // A token is looked up by its hash, which must be unique across all tokens, not just
            // per user.
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasIndex(x => x.UserId);
            e.Ignore(x => x.IsConsumed);
            e.Property(x => x.TokenHash).HasMaxLength(128);
        });
    }
}
