/*
 * Maps the notification, campaign, reminder, instant-SMS and push-device entities onto snake_case
 * PostgreSQL tables through one static Configure call that takes the model builder. Each entity
 * block sets the table name, caps string columns with maximum lengths and declares indexes, many
 * of them partial through raw SQL filters that quote column names in PostgreSQL style. Unique
 * indexes enforce rules such as one rule row per business or one recipient row per party and
 * campaign, so duplicate inserts fail in the database rather than in code.
 */
using BusinessPlatform.Domain.Notifications;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class NotificationsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<NotificationTemplate>(e =>
        {
            e.ToTable("notification_templates");
            e.Property(x => x.Body).HasMaxLength(4000);
            // The filter leaves soft-deleted templates out of the unique check, so a deleted
            // template does not block a new one with the same business, name and channel.
            e.HasIndex(x => new { x.BusinessId, x.Name, x.Channel }).IsUnique()
                .HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<NotificationLog>(e =>
        {
            e.ToTable("notification_logs");
            e.Property(x => x.Body).HasMaxLength(4000);
            e.Property(x => x.ToAddress).HasMaxLength(256);
            e.Property(x => x.ProviderMessageId).HasMaxLength(128);
            e.Property(x => x.ErrorMessage).HasMaxLength(1024);
            e.Property(x => x.AttachmentName).HasMaxLength(200);
            // The explicit name keeps this index apart from the filtered one on the same column
            // below; a second unnamed HasIndex on CreatedAtUtc would configure this same index
            // again.
            e.HasIndex(x => x.CreatedAtUtc, "ix_notification_logs_created");
            e.HasIndex(x => new { x.BusinessId, x.Status });
            // This and the CampaignId index below skip rows whose key is null, so log entries
            // without a party or campaign add nothing to them.
            e.HasIndex(x => new { x.BusinessId, x.PartyId })
                .HasFilter("\"PartyId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.CampaignId })
                .HasFilter("\"CampaignId\" IS NOT NULL");
            // The daily-SMS-cap check counts everything sent today; partial + shaped for it.
            e.HasIndex(x => x.CreatedAtUtc)
                .HasFilter("\"Channel\" = 0")
                .HasDatabaseName("ix_notification_logs_sms_sent");
        });

        b.Entity<Campaign>(e =>
        {
            e.ToTable("campaigns");
            // jsonb makes PostgreSQL check that the segment text is valid JSON when it is written.
            e.Property(x => x.SegmentJson).HasColumnType("jsonb");
            e.HasIndex(x => new { x.BusinessId, x.Status });
            e.HasIndex(x => new { x.BusinessId, x.ScheduledAtUtc })
                .HasFilter("\"ScheduledAtUtc\" IS NOT NULL");
        });

        b.Entity<CampaignRecipient>(e =>
        {
            e.ToTable("campaign_recipients");
            e.HasIndex(x => new { x.BusinessId, x.CampaignId });
            // The unique key stops the same party being added twice to one campaign; the
            // non-unique index above covers the same leading columns.
            e.HasIndex(x => new { x.BusinessId, x.CampaignId, x.PartyId }).IsUnique();
        });

        b.Entity<UserNotification>(e =>
        {
            e.ToTable("user_notifications");
            e.Property(x => x.Title).HasMaxLength(256);
            e.Property(x => x.Body).HasMaxLength(1024);
            e.Property(x => x.LinkUrl).HasMaxLength(512);
            e.Property(x => x.DedupeKey).HasMaxLength(128);
            // The inbox list + the unread-count badge both read this shape.
            e.HasIndex(x => new { x.BusinessId, x.AegisUserId, x.Id }).IsDescending(false, false, true);
            // Once ReadAtUtc is set the row leaves this partial index, so it holds only unread
            // rows.
            e.HasIndex(x => new { x.BusinessId, x.AegisUserId })
                .HasFilter("\"ReadAtUtc\" IS NULL")
                .HasDatabaseName("ix_user_notifications_unread");
            // Rows with a null DedupeKey are outside the filter and never collide; rows sharing a
            // non-null key for the same business and user are rejected.
            e.HasIndex(x => new { x.BusinessId, x.AegisUserId, x.DedupeKey }).IsUnique()
                .HasFilter("\"DedupeKey\" IS NOT NULL");
            e.HasIndex(x => x.BroadcastId).HasFilter("\"BroadcastId\" IS NOT NULL");
        });

        b.Entity<AnnouncementBroadcast>(e =>
        {
            e.ToTable("announcement_broadcasts");
            e.Property(x => x.Title).HasMaxLength(256);
            e.Property(x => x.Body).HasMaxLength(1024);
            e.Property(x => x.LinkUrl).HasMaxLength(512);
            e.Property(x => x.Audience).HasMaxLength(16);
            // With no arguments IsDescending marks the single column descending, matching
            // newest-first reads by SentAtUtc.
            e.HasIndex(x => x.SentAtUtc).IsDescending();
        });

        b.Entity<DueReminderRule>(e =>
        {
            e.ToTable("due_reminder_rules");
            e.Property(x => x.Language).HasMaxLength(4);
            e.Property(x => x.Body).HasMaxLength(480);
            e.Property(x => x.LastRunError).HasMaxLength(300);
            e.HasIndex(x => x.BusinessId).IsUnique();           // one rule row per business
            // The filter uses the boolean column itself as the predicate, so disabled rules are
            // not in this index.
            e.HasIndex(x => x.LastRunOn).HasFilter("\"Enabled\"") // the daily sweep reads enabled rules
                .HasDatabaseName("ix_due_reminder_rules_enabled");
        });

        b.Entity<PartyReminderState>(e =>
        {
            e.ToTable("party_reminder_states");
            e.HasIndex(x => new { x.BusinessId, x.PartyId }).IsUnique(); // one state row per party
        });

        b.Entity<InstantSmsRule>(e =>
        {
            e.ToTable("instant_sms_rules");
            e.Property(x => x.Language).HasMaxLength(4);
            e.Property(x => x.SaleBody).HasMaxLength(480);
            e.Property(x => x.BookingBody).HasMaxLength(480);
            e.Property(x => x.PaymentBody).HasMaxLength(480);
            e.Property(x => x.OrderReadyBody).HasMaxLength(480);
            // For a bool default of false, EF sends no value when a new entity holds false and
            // lets this database default fill it, which gives the same result.
            e.Property(x => x.OrderReadyEnabled).HasDefaultValue(false);
            e.Property(x => x.LastError).HasMaxLength(300);
            e.HasIndex(x => x.BusinessId).IsUnique();
            // Only the (rare) enabled rows — the idle sweep reads nothing because of this.
            e.HasIndex(x => x.BusinessId, "ix_instant_sms_rules_enabled")
                .HasFilter("\"SaleEnabled\" OR \"BookingEnabled\" OR \"PaymentEnabled\"");
        });

        b.Entity<InstantSmsMessage>(e =>
        {
            e.ToTable("instant_sms_messages");
            e.Property(x => x.Error).HasMaxLength(300);
            e.HasIndex(x => new { x.BusinessId, x.Event, x.DocumentId }).IsUnique(); // no duplicate fires
            e.HasIndex(x => new { x.BusinessId, x.CreatedAtUtc });
        });

        b.Entity<CustomReminder>(e =>
        {
            e.ToTable("custom_reminders");
            e.Property(x => x.Title).HasMaxLength(256);
            e.Property(x => x.Note).HasMaxLength(1024);
            // The due-fire sweep reads only pending reminders, by date.
            e.HasIndex(x => x.RemindOn).HasFilter("\"Status\" = 0")
                .HasDatabaseName("ix_custom_reminders_pending");
            e.HasIndex(x => new { x.BusinessId, x.RemindOn });
            // One auto reminder per source — at most one per item line, one per invoice.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceLineId }).IsUnique()
                .HasFilter("\"SalesInvoiceLineId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId })
                .HasFilter("\"SalesInvoiceId\" IS NOT NULL");
        });

        b.Entity<UserPushSubscription>(e =>
        {
            e.ToTable("push_subscriptions");
            e.Property(x => x.Endpoint).HasMaxLength(1024);
            e.Property(x => x.P256dh).HasMaxLength(256);
            e.Property(x => x.Auth).HasMaxLength(128);
            // A second insert with an existing Endpoint fails even for a different user.
            e.HasIndex(x => x.Endpoint).IsUnique();   // one row per browser
            e.HasIndex(x => x.AegisUserId);           // the per-user fan-out lookup
        });

        b.Entity<UserExpoPushToken>(e =>
        {
            e.ToTable("expo_push_tokens");
            e.Property(x => x.Token).HasMaxLength(256);
            e.Property(x => x.DeviceName).HasMaxLength(256);
            e.HasIndex(x => x.Token).IsUnique();      // one row per device
            e.HasIndex(x => x.AegisUserId);
        });

        b.Entity<UserDesktopDevice>(e =>
        {
            e.ToTable("desktop_devices");
            e.Property(x => x.DeviceId).HasMaxLength(64);
            e.Property(x => x.Name).HasMaxLength(256);
            e.Property(x => x.AppVersion).HasMaxLength(32);
            // DeviceId is unique only within one user, so two users may register the same device
            // id.
            e.HasIndex(x => new { x.AegisUserId, x.DeviceId }).IsUnique();
        });
    }
}
