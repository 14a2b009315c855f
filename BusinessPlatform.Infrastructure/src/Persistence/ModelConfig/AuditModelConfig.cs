/*
 * Maps the audit and operations entities onto PostgreSQL tables in one static pass over the
 * ModelBuilder it is given. Each b.Entity block names the table, caps string columns, chooses
 * jsonb or text where a column holds JSON or long text, and declares its indexes. The blocks are
 * independent of one another and share nothing but the builder. Several composite indexes pair an
 * owner or key column with a timestamp, so that per-user, per-business or per-fingerprint listings
 * in time order can be read from one index.
 */
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Demo;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Support;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for the audit and operations tables: activity log, outbox,
/// approval requests, error log, IP bans, impersonation and demo sessions, and the SMS and
/// e-mail send logs.
/// </summary>
internal static class AuditModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<ActivityLog>(e =>
        {
            e.ToTable("activity_logs");
            // Under the PostgreSQL provider HasMaxLength gives a varchar(128) column, so an action
            // string longer than 128 characters makes the insert fail rather than being cut short.
            e.Property(x => x.Action).HasMaxLength(128);
            // IsRequired makes the column NOT NULL, so the database rejects an activity row
            // without an entity type.
            e.Property(x => x.EntityType).HasMaxLength(128).IsRequired();
            // With jsonb, PostgreSQL parses the value on insert, so DataJson must be valid JSON or
            // the write fails. It keeps the parsed form, not the exact original text.
            e.Property(x => x.DataJson).HasColumnType("jsonb");
            // A query that filters on AegisUserId and ranges or sorts on OccurredAtUtc uses this
            // index. A query on OccurredAtUtc alone cannot, because it is not the leading column.
            e.HasIndex(x => new { x.AegisUserId, x.OccurredAtUtc });
            // Finds the history of one record by its type name and id together.
            e.HasIndex(x => new { x.EntityType, x.EntityId });
            e.Property(x => x.IpAddress).HasMaxLength(64);
            // Serves a business's activity timeline, in the same way the user index above serves a
            // user's.
            e.HasIndex(x => new { x.BusinessId, x.OccurredAtUtc });
            // Retention deletes by age.
            e.HasIndex(x => x.OccurredAtUtc);
        });

        b.Entity<OutboxMessage>(e =>
        {
            e.ToTable("outbox_messages");
            e.Property(x => x.Type).HasMaxLength(256);
            // The payload is NOT NULL and must parse as JSON, so an outbox row cannot be written
            // without a valid message body.
            e.Property(x => x.Payload).HasColumnType("jsonb").IsRequired();
            // An error text over 2048 characters fails the update that records it.
            e.Property(x => x.Error).HasMaxLength(2048);
            // The dispatcher claims unprocessed rows in order.
            e.HasIndex(x => x.OccurredAtUtc).HasFilter("\"ProcessedAtUtc\" IS NULL");
        });

        b.Entity<ApprovalRequest>(e =>
        {
            e.ToTable("approval_requests");
            e.Property(x => x.Summary).HasMaxLength(500);
            // Unlike the jsonb columns in this file, a text column is not checked, so PayloadJson
            // can hold any string.
            e.Property(x => x.PayloadJson).HasColumnType("text");
            e.Property(x => x.Reason).HasMaxLength(1000);
            e.Property(x => x.DecisionNote).HasMaxLength(1000);
            // Filtering on BusinessId and then on a single Status lets that business's requests
            // come back ordered by RequestedAtUtc from the index itself.
            e.HasIndex(x => new { x.BusinessId, x.Status, x.RequestedAtUtc });
        });

        b.Entity<ErrorLog>(e =>
        {
            e.ToTable("error_logs");
            e.Property(x => x.Source).HasMaxLength(60);
            e.Property(x => x.Category).HasMaxLength(200);
            e.Property(x => x.Event).HasMaxLength(160);
            e.Property(x => x.Message).HasMaxLength(500);
            // text has no length cap, unlike Message, which stops at 500 characters.
            e.Property(x => x.Detail).HasColumnType("text");
            e.Property(x => x.Fingerprint).HasMaxLength(64);
            e.Property(x => x.Method).HasMaxLength(10);
            e.Property(x => x.Path).HasMaxLength(300);
            e.Property(x => x.TraceId).HasMaxLength(64);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            e.Property(x => x.Country).HasMaxLength(8);
            e.Property(x => x.UserAgent).HasMaxLength(300);
            e.Property(x => x.AppVersion).HasMaxLength(40);
            e.HasIndex(x => x.OccurredAtUtc);
            // Groups repeats of one fingerprint in time order. The single-column index above
            // serves scans by time alone.
            e.HasIndex(x => new { x.Fingerprint, x.OccurredAtUtc });
        });

        b.Entity<IpBan>(e =>
        {
            e.ToTable("ip_bans");
            e.Property(x => x.Cidr).HasMaxLength(64);
            // The unique index compares the stored strings, so the same range written two
            // different ways is not caught as a duplicate.
            e.HasIndex(x => x.Cidr).IsUnique();
            e.Property(x => x.Reason).HasMaxLength(500);
        });

        b.Entity<ImpersonationSession>(e =>
        {
            e.ToTable("impersonation_sessions");
            e.Property(x => x.ActorName).HasMaxLength(200);
            e.Property(x => x.ActorEmail).HasMaxLength(256);
            e.Property(x => x.TargetName).HasMaxLength(200);
            e.Property(x => x.TargetEmail).HasMaxLength(256);
            e.Property(x => x.BusinessName).HasMaxLength(200);
            e.Property(x => x.Reason).HasMaxLength(500);
            // The token's id finds its session on every impersonated request.
            e.Property(x => x.Jti).HasMaxLength(64);
            // A second session with the same Jti fails on insert, so each token id maps to at most
            // one session.
            e.HasIndex(x => x.Jti).IsUnique();
            e.Property(x => x.EndedReason).HasMaxLength(200);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            e.Property(x => x.UserAgent).HasMaxLength(400);
            e.HasIndex(x => x.StartedAtUtc);
            // Lists the sessions in which a given user was impersonated.
            e.HasIndex(x => x.TargetUserId);
        });

        b.Entity<DemoSession>(e =>
        {
            e.ToTable("demo_sessions");
            e.Property(x => x.Trade).HasMaxLength(40);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            e.HasIndex(x => x.UserId);
            // Supports range queries on expiry time, such as finding all sessions with
            // ExpiresAtUtc earlier than a given instant.
            e.HasIndex(x => x.ExpiresAtUtc);
        });

        b.Entity<SmsLog>(e =>
        {
            e.ToTable("sms_logs");
            e.Property(x => x.ToPhone).HasMaxLength(32);
            // The message body is uncapped text, while the recipient, provider and error fields
            // are all length-limited.
            e.Property(x => x.Body).HasColumnType("text");
            e.Property(x => x.ProviderMessageId).HasMaxLength(200);
            e.Property(x => x.Error).HasMaxLength(1000);
            e.Property(x => x.ErrorCode).HasMaxLength(64);
            e.Property(x => x.Provider).HasMaxLength(40);
            e.HasIndex(x => x.CreatedAtUtc);
            // Each of these two composite indexes serves the send history of one owner or one
            // business, read in CreatedAtUtc order.
            e.HasIndex(x => new { x.OwnerUserId, x.CreatedAtUtc });
            e.HasIndex(x => new { x.BusinessId, x.CreatedAtUtc });
        });

        b.Entity<EmailLog>(e =>
        {
            e.ToTable("email_logs");
            e.Property(x => x.Purpose).HasMaxLength(80);
            // 320 fits an address made of a 64-character local part, the @ sign and a
            // 255-character domain.
            e.Property(x => x.ToAddress).HasMaxLength(320);
            e.Property(x => x.Subject).HasMaxLength(500);
            e.HasIndex(x => x.CreatedAtUtc);
        });
    }
}
