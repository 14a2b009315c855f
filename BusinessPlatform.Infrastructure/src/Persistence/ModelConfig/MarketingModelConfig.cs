/*
 * Maps the marketing entities onto PostgreSQL. Several of its unique indexes also serve as the
 * conflict targets that writers depend on. Conversion events are deduplicated on name plus event
 * id, daily activity rows and last-active rows are upserted against their keys, and signup leads
 * are matched on phone or, when a lead has no phone, on e-mail. The other blocks set only column
 * lengths and listing indexes for site content, attribution, checkout attempts and ad spend.
 */
using BusinessPlatform.Domain.Marketing;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for the platform's marketing tables: conversion tracking, site
/// content (tutorials, blog, reviews), leads, checkout attempts, ad spend and client activity.
/// </summary>
internal static class MarketingModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<ConversionEventLog>(e =>
        {
            e.ToTable("conversion_events");
            e.Property(x => x.EventName).HasMaxLength(60);
            e.Property(x => x.EventId).HasMaxLength(120);
            // A conversion is recorded (and sent) once: a repeat insert fails here.
            e.HasIndex(x => new { x.EventName, x.EventId }).IsUnique();
            // Lets rows in one status be read oldest first.
            e.HasIndex(x => new { x.Status, x.CreatedAtUtc });
            e.HasIndex(x => new { x.UserId, x.OccurredAtUtc });
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            // This is a capped varchar, not jsonb, so the properties text is neither parsed nor
            // checked, and anything over 2000 characters fails the insert.
            e.Property(x => x.PropertiesJson).HasMaxLength(2000);
            // numeric(18,2) keeps two decimals and sixteen digits before the point, so a value of
            // 12.345 is stored rounded to 12.35.
            e.Property(x => x.Value).HasPrecision(18, 2);
            e.Property(x => x.Error).HasMaxLength(1000);
        });

        b.Entity<ConversionDelivery>(e =>
        {
            e.ToTable("conversion_deliveries");
            e.Property(x => x.Destination).HasMaxLength(40);
            // One delivery row per event and destination.
            e.HasIndex(x => new { x.EventLogId, x.Destination }).IsUnique();
            e.HasIndex(x => new { x.Status, x.CreatedAtUtc });
            e.Property(x => x.Error).HasMaxLength(1000);
            // Deliveries point to their event through EventLogId. The event entity has no
            // collection that leads back to them.
            e.HasOne(x => x.EventLog).WithMany().HasForeignKey(x => x.EventLogId);
        });

        b.Entity<MarketingIdentity>(e =>
        {
            e.ToTable("marketing_identities");
            // At most one row per user.
            e.HasIndex(x => x.UserId).IsUnique();
            e.Property(x => x.Fbp).HasMaxLength(200);
            e.Property(x => x.Fbc).HasMaxLength(400);
            e.Property(x => x.UserAgent).HasMaxLength(400);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            e.Property(x => x.Country).HasMaxLength(8);
            e.Property(x => x.City).HasMaxLength(100);
            e.Property(x => x.Region).HasMaxLength(100);
            e.Property(x => x.SourceUrl).HasMaxLength(500);
            e.Property(x => x.GaClientId).HasMaxLength(100);
        });

        b.Entity<MarketingAttribution>(e =>
        {
            e.ToTable("marketing_attributions");
            // As with identities, a user has at most one attribution row. A second insert for the
            // same user fails.
            e.HasIndex(x => x.UserId).IsUnique();
            e.Property(x => x.VisitorId).HasMaxLength(64);
            e.Property(x => x.FirstSource).HasMaxLength(100);
            e.Property(x => x.FirstMedium).HasMaxLength(100);
            e.Property(x => x.FirstCampaign).HasMaxLength(150);
            e.Property(x => x.FirstContent).HasMaxLength(150);
            e.Property(x => x.FirstTerm).HasMaxLength(150);
            e.Property(x => x.FirstClickType).HasMaxLength(20);
            e.Property(x => x.FirstReferrer).HasMaxLength(300);
            e.Property(x => x.FirstLandingPage).HasMaxLength(300);
            e.Property(x => x.LastSource).HasMaxLength(100);
            e.Property(x => x.LastMedium).HasMaxLength(100);
            e.Property(x => x.LastCampaign).HasMaxLength(150);
            e.Property(x => x.LastClickType).HasMaxLength(20);
        });

        b.Entity<TutorialVideo>(e =>
        {
            e.ToTable("tutorial_videos");
            e.Property(x => x.PlaylistSlug).HasMaxLength(80);
            e.Property(x => x.YoutubeId).HasMaxLength(32);
            e.Property(x => x.VideoKey).HasMaxLength(500);
            e.Property(x => x.PosterKey).HasMaxLength(500);
            e.Property(x => x.TitleBn).HasMaxLength(200);
            e.Property(x => x.TitleEn).HasMaxLength(200);
            e.Property(x => x.SummaryBn).HasMaxLength(500);
            e.Property(x => x.SummaryEn).HasMaxLength(500);
            e.Property(x => x.LessonKey).HasMaxLength(80);
            e.Property(x => x.PageTags).HasMaxLength(400);
            e.Property(x => x.PromoPlacement).HasMaxLength(256);
            // Returns a playlist's videos in SortOrder without a separate sort step.
            e.HasIndex(x => new { x.PlaylistSlug, x.SortOrder });
        });

        b.Entity<BlogPost>(e =>
        {
            e.ToTable("blog_posts");
            // Two posts never share a link; a clash is reported as a conflict.
            e.Property(x => x.Slug).HasMaxLength(160);
            e.HasIndex(x => x.Slug).IsUnique();
            e.Property(x => x.TitleEn).HasMaxLength(200);
            e.Property(x => x.TitleBn).HasMaxLength(200);
            e.Property(x => x.ExcerptEn).HasMaxLength(320);
            e.Property(x => x.ExcerptBn).HasMaxLength(320);
            e.Property(x => x.BodyEn).HasColumnType("text");
            e.Property(x => x.BodyBn).HasColumnType("text");
            e.Property(x => x.CoverUrl).HasMaxLength(1000);
            e.Property(x => x.CoverAltEn).HasMaxLength(200);
            e.Property(x => x.CoverAltBn).HasMaxLength(200);
            e.Property(x => x.Category).HasMaxLength(40);
            e.Property(x => x.Tags).HasMaxLength(400);
            e.Property(x => x.AuthorName).HasMaxLength(100);
            // Serves published-only listings ordered by PublishedOn.
            e.HasIndex(x => new { x.IsPublished, x.PublishedOn });
        });

        b.Entity<CustomerReview>(e =>
        {
            e.ToTable("customer_reviews");
            e.Property(x => x.Source).HasMaxLength(40);
            e.Property(x => x.CustomerName).HasMaxLength(120);
            e.Property(x => x.ShopName).HasMaxLength(160);
            // Quotes are capped at 2000 characters, so a longer review text fails the insert.
            e.Property(x => x.Quote).HasMaxLength(2000);
            e.Property(x => x.ImageUrl).HasMaxLength(1000);
            e.Property(x => x.SourceUrl).HasMaxLength(1000);
        });

        b.Entity<LearningProgress>(e =>
        {
            e.ToTable("learning_progress");
            e.Property(x => x.ItemKey).HasMaxLength(120);
            // Each user has at most one progress row per item key.
            e.HasIndex(x => new { x.AegisUserId, x.ItemKey }).IsUnique();
        });

        b.Entity<ClientActivityDay>(e =>
        {
            e.ToTable("client_activity_days");
            // The activity recorder inserts ON CONFLICT (Day, UserId, Channel) DO NOTHING.
            e.HasIndex(x => new { x.Day, x.UserId, x.Channel }).IsUnique();
            // The unique index leads with Day, so queries by user alone need this separate index.
            e.HasIndex(x => x.UserId);
        });

        b.Entity<UserLastActive>(e =>
        {
            e.ToTable("user_last_active");
            // One row per user, upserted ON CONFLICT (UserId).
            e.HasKey(x => x.UserId);
            // ValueGeneratedNever stops EF from expecting the database to generate the key. The
            // caller has to set UserId to an existing user's id before inserting.
            e.Property(x => x.UserId).ValueGeneratedNever();
            e.Property(x => x.LastIp).HasMaxLength(64);
            e.Property(x => x.LastCountry).HasMaxLength(8);
            e.Property(x => x.LastCity).HasMaxLength(80);
            e.Property(x => x.LastDevice).HasMaxLength(160);
            // Supports queries on recency across all users, ordered or ranged by LastActiveAtUtc.
            e.HasIndex(x => x.LastActiveAtUtc);
        });

        b.Entity<CheckoutAttempt>(e =>
        {
            e.ToTable("checkout_attempts");
            // Rows without a ClientRef stay out of the index. Any two rows that share the same
            // ClientRef conflict.
            e.HasIndex(x => x.ClientRef).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => x.UserId);
            // Serves queues by status ordered by LastSeenAtUtc.
            e.HasIndex(x => new { x.Status, x.LastSeenAtUtc });
            e.Property(x => x.Phone).HasMaxLength(32);
            e.Property(x => x.Email).HasMaxLength(256);
            e.Property(x => x.FullName).HasMaxLength(200);
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Product).HasMaxLength(20);
            e.Property(x => x.PlanName).HasMaxLength(64);
            e.Property(x => x.BillingCycle).HasMaxLength(16);
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.Property(x => x.Note).HasMaxLength(500);
        });

        b.Entity<AdCampaignSpend>(e =>
        {
            e.ToTable("ad_campaign_spends");
            e.Property(x => x.Platform).HasMaxLength(20);
            // A manual entry may carry no campaign id; rows are matched on the name.
            e.Property(x => x.CampaignId).HasMaxLength(100).IsRequired(false);
            e.Property(x => x.CampaignName).HasMaxLength(200);
            e.Property(x => x.Currency).HasMaxLength(3);
            e.Property(x => x.Source).HasMaxLength(20);
            // One spend row per campaign per day.
            e.HasIndex(x => new { x.Platform, x.CampaignName, x.Date }).IsUnique();
            // The unique index leads with Platform, so reports by date alone use this index
            // instead.
            e.HasIndex(x => x.Date);
        });

        b.Entity<SignupLead>(e =>
        {
            e.ToTable("signup_leads");
            // Phone-less leads (matched on e-mail) are allowed, so the column is nullable.
            e.Property(x => x.Phone).HasMaxLength(32).IsRequired(false);
            e.Property(x => x.Email).HasMaxLength(256);
            // The capture upserts against these two partial unique indexes.
            e.HasIndex(x => x.Phone).IsUnique().HasFilter("\"Phone\" IS NOT NULL");
            // A lead that has both a phone and an e-mail is covered only by the phone index. Two
            // such leads with the same e-mail but different phones can therefore both exist. Two
            // leads with no phone and the same e-mail conflict here.
            e.HasIndex(x => x.Email).IsUnique().HasFilter("\"Phone\" IS NULL AND \"Email\" IS NOT NULL");
            e.Property(x => x.FullName).HasMaxLength(200);
            e.Property(x => x.IpAddress).HasMaxLength(64);
            e.Property(x => x.Country).HasMaxLength(8);
            e.Property(x => x.City).HasMaxLength(100);
            e.Property(x => x.UserAgent).HasMaxLength(400);
            e.Property(x => x.Kind).HasMaxLength(20);
            e.Property(x => x.Locale).HasMaxLength(8);
            e.Property(x => x.Source).HasMaxLength(120);
            e.Property(x => x.Medium).HasMaxLength(120);
            e.Property(x => x.Campaign).HasMaxLength(200);
            e.Property(x => x.ReferralCode).HasMaxLength(40);
            e.Property(x => x.LandingPage).HasMaxLength(500);
            e.Property(x => x.LastChannel).HasMaxLength(20);
            e.Property(x => x.LastMessage).HasMaxLength(2000);
            e.Property(x => x.Note).HasMaxLength(1000);
            // Serves lists of leads by status ordered by LastSeenAtUtc.
            e.HasIndex(x => new { x.Status, x.LastSeenAtUtc });
            // Finds the lead that became a given registered user.
            e.HasIndex(x => x.RegisteredUserId);
        });
    }
}
