using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Table names, lengths and indexes for the messaging records; filtered indexes here only hold rows
/// matching their predicate.
/// </summary>
internal static class MessagingModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<EmailDelivery>(e =>
        {
            e.ToTable("email_deliveries");
            e.HasIndex(x => x.CreatedAtUtc);
            e.Property(x => x.Kind).HasMaxLength(48);
        });

        b.Entity<SmsWallet>(e =>
        {
            e.ToTable("sms_wallets");
            // One wallet per owner: a second insert for the same OwnerUserId is rejected by the
            // database, not just by application code.
            e.HasIndex(x => x.OwnerUserId).IsUnique();
            // Partial index over wallets that still hold purchased credit, so an expiry sweep
            // never scans exhausted wallets. The filter names the quoted column, so renaming
            // PurchasedRemaining needs this string changed too.
            e.HasIndex(x => x.PurchasedExpiresAtUtc)
                .HasFilter("\"PurchasedRemaining\" > 0")
                .HasDatabaseName("ix_sms_wallets_purchase_expiry");
        });

        b.Entity<SmsCreditEntry>(e =>
        {
            e.ToTable("sms_credit_entries");
            // Id descending after the owner lets a newest-first history page read straight off the
            // index.
            e.HasIndex(x => new { x.OwnerUserId, x.Id }).IsDescending(false, true);
            e.Property(x => x.Note).HasMaxLength(500);
        });

        b.Entity<SmsTopUpOrder>(e =>
        {
            e.ToTable("sms_topup_orders");
            // Status then newest Id, for a per-status queue of orders read most recent first.
            e.HasIndex(x => new { x.Status, x.Id }).IsDescending(false, true);
            e.HasIndex(x => new { x.OwnerUserId, x.Id }).IsDescending(false, true);
            // Three characters, matching ISO 4217 currency codes.
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.Property(x => x.SenderMsisdn).HasMaxLength(20);
            e.Property(x => x.TrxId).HasMaxLength(40);
            e.Property(x => x.ScreenshotUrl).HasMaxLength(1000);
            e.Property(x => x.Note).HasMaxLength(1000);
            e.Property(x => x.RejectionReason).HasMaxLength(1000);
        });

        b.Entity<OutreachMessage>(e =>
        {
            e.ToTable("outreach_messages");
            e.Property(x => x.ToEmail).HasMaxLength(256);
            e.Property(x => x.ToName).HasMaxLength(200);
            e.Property(x => x.ToPhone).HasMaxLength(20);
            // Defaults to "bn" only when the column is omitted on insert; the length of 2 admits
            // two-letter codes.
            e.Property(x => x.Language).HasMaxLength(2).HasDefaultValue("bn");
            e.Property(x => x.BusinessName).HasMaxLength(200);
            e.Property(x => x.TemplateKey).HasMaxLength(64);
            e.Property(x => x.Segment).HasMaxLength(32);
            e.Property(x => x.Subject).HasMaxLength(256);
            e.Property(x => x.Note).HasMaxLength(2000);
            e.Property(x => x.Error).HasMaxLength(500);

            // Same partial-index discipline as SmsDeliveryQueueConfig: only the
            // live statuses, so once a row settles it stops costing index space.
            e.HasIndex(x => new { x.Status, x.Id }).HasFilter("\"Status\" IN (0, 1)")
                .HasDatabaseName("ix_outreach_messages_pending");
            // Newest message per recipient and template comes first, for checking what a person
            // was last sent.
            e.HasIndex(x => new { x.RecipientUserId, x.TemplateKey, x.Id }).IsDescending(false, false, true);
        });

        b.Entity<OtpChallenge>(e =>
        {
            e.ToTable("otp_challenges");
            e.Property(x => x.Destination).HasMaxLength(256);
            e.Property(x => x.CodeHash).HasMaxLength(64);
            // Not mapped; nothing is stored for it, so queries cannot filter on it in SQL.
            e.Ignore(x => x.IsConsumed);
            // Newest challenge per destination and purpose is read first.
            e.HasIndex(x => new { x.Destination, x.Purpose, x.Id }).IsDescending(false, false, true);
            // Only unconsumed challenges are indexed, so expiry scans skip spent codes.
            e.HasIndex(x => x.ExpiresAtUtc).HasFilter("\"ConsumedAtUtc\" IS NULL")
                .HasDatabaseName("ix_otp_challenges_live");
        });

        b.Entity<OutreachCampaign>(e =>
        {
            e.ToTable("outreach_campaigns");
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Category).HasMaxLength(12);
            e.Property(x => x.AudienceKind).HasMaxLength(12);
            // text, not jsonb: the database does not check that the filter is valid JSON.
            e.Property(x => x.FilterJson).HasColumnType("text");
            e.Property(x => x.TemplateKey).HasMaxLength(48);
            e.Property(x => x.TitleBn).HasMaxLength(120);
            e.Property(x => x.TitleEn).HasMaxLength(120);
            e.Property(x => x.BodyBn).HasMaxLength(1000);
            e.Property(x => x.BodyEn).HasMaxLength(1000);
            e.Property(x => x.LinkPath).HasMaxLength(200);
            e.Property(x => x.Error).HasMaxLength(300);

            // No two campaigns may share a client request — the unique index is the
            // idempotency guard that keeps a submit retry (or two tabs) from twinning.
            e.HasIndex(x => x.ClientRequestId).IsUnique();
            // Only the drainable statuses — once a campaign finishes it drops out of
            // the index, so the page queue's "advance" sweep stays narrow.
            e.HasIndex(x => new { x.Status, x.ScheduledAtUtc })
                .HasFilter("\"Status\" IN (0, 1)")
                .HasDatabaseName("ix_outreach_campaigns_open");
            // Descending for newest-first campaign listings.
            e.HasIndex(x => x.CreatedAtUtc).IsDescending();
        });

        b.Entity<PlatformCampaignRecipient>(e =>
        {
            e.ToTable("platform_campaign_recipients");
            // At most 44 characters; the unique key and the frequency-cap index both rely on it
            // being the same for one person.
            e.Property(x => x.RecipientKey).HasMaxLength(44);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.ToEmail).HasMaxLength(256);
            e.Property(x => x.ToPhone).HasMaxLength(24);
            e.Property(x => x.Language).HasMaxLength(2);
            e.Property(x => x.VarsJson).HasColumnType("text");
            e.Property(x => x.Detail).HasMaxLength(300);

            // The snapshot's identity: one row per distinct person per campaign, so a
            // re-chunked or retried tick can't enqueue anyone twice.
            e.HasIndex(x => new { x.CampaignId, x.RecipientKey }).IsUnique();
            // The drain's cheap read — due, unfinished rows, oldest round first.
            e.HasIndex(x => new { x.NextAttemptAtUtc, x.Id })
                .HasFilter("\"IsDone\" = FALSE")
                .HasDatabaseName("ix_platform_campaign_recipients_pending");
            // The frequency-cap lookup: how many marketing sends this person has had
            // recently. Filtered to the rows that actually count, so it stays tiny.
            e.HasIndex(x => new { x.RecipientKey, x.SentAtUtc })
                .HasFilter("\"IsMarketing\" AND \"SentAtUtc\" IS NOT NULL")
                .HasDatabaseName("ix_platform_campaign_recipients_cap");
            // Progress breakdowns and the detail table page one campaign's snapshot.
            e.HasIndex(x => new { x.CampaignId, x.Id });
        });
    }
}
