using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Give access to one workspace — a trial, a paid period with a manual payment, complimentary
    /// paid access, or an extension — without the owner paying.
    ///
    /// Concurrency: a grant reads the account's current subscription and writes it back, so two
    /// concurrent grants would each read the same row and the later write would overwrite the earlier.
    /// The account-wide advisory lock serialises them. When the account has no subscription yet there
    /// is nothing to lock against.
    /// </summary>
    public async Task<Result<AdminSubscriptionDto>> GrantAsync(Guid ownerUserId, GrantSubscriptionInput input, Guid actorUserId, CancellationToken ct)
    {
        var granted = await UnitOfWork.InTransactionAsync<Result<Guid>>(_db, async token =>
        {
            // The lock is taken inside the transaction, before the subscription is read, so the
            // read-modify-write in GrantCoreAsync sees the row as the previous grant committed it.
            await LockAccountAsync(ownerUserId, token);
            return await GrantCoreAsync(ownerUserId, input, actorUserId, token);
        }, ct);
        if (granted.IsFailure) return granted.Error!;

        // Credit the granted period's included SMS — only for a paid grant that came with a
        // recorded, non-complimentary payment.
        if (input.PlanId.HasValue && input.Payment is { IsComplimentary: false })
            await _subscriptions.GrantPeriodSmsAsync(granted.Value, ct);

        // Entitlements are invalidated only after the transaction has committed, so no reader can
        // cache state from a grant that is later rolled back.
        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return await RequireDtoAsync(ownerUserId, ct);
    }

    private async Task LockAccountAsync(Guid ownerUserId, CancellationToken ct)
    {
        // This only looks up the subscription id to lock on. It uses AsNoTracking so the tracked
        // row that GrantCoreAsync loads next is read after the lock is held.
        var subId = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == ownerUserId).Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        if (subId is { } id)
            await UnitOfWork.LockDocumentAsync(_db, "subacct", id, ct);
    }

    private async Task<Result<Guid>> GrantCoreAsync(Guid ownerUserId, GrantSubscriptionInput input, Guid actorUserId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        var isNew = sub is null;

        if (input.PlanId is null)
        {
            // ---- Time only: start or extend the trial. ----
            var trialPlan = await _db.Plans.Where(p => p.IsActive).OrderByDescending(p => p.DisplayOrder).FirstOrDefaultAsync(ct);
            if (trialPlan is null) return Error.Validation("No active plan is configured to base the trial on.");

            if (input.TrialDays is { } days && days is < 1 or > MaxGrantedTrialDays)
                return Error.Validation($"A trial can be given for 1 to {MaxGrantedTrialDays} days.");
            // An explicit day count wins. Without one, the plan's own trial length is used when it
            // is positive, and 7 days otherwise.
            var days_ = input.TrialDays ?? (trialPlan.TrialDays > 0 ? trialPlan.TrialDays : 7);

            // Extending only applies to a trial that is still running. A lapsed trial, or any
            // other status, restarts from now, so the granted days never stack on an end date in
            // the past.
            var extending = sub is { Status: SubscriptionStatus.Trialing, TrialEndUtc: { } end } && end > now;
            sub ??= new Domain.Subscriptions.Subscription { OwnerUserId = ownerUserId };
            sub.PlanId = trialPlan.Id;
            sub.BillingCycle = BillingCycle.Monthly;
            sub.Status = SubscriptionStatus.Trialing;
            if (!extending) sub.TrialStartUtc = now;
            // When extending, the new days add to the current trial end rather than to now. For
            // example, a trial with 3 days left that is granted 7 more ends in 10 days.
            sub.TrialEndUtc = (extending ? sub.TrialEndUtc!.Value : now).AddDays(days_);
            // A trial carries no paid period, cancellation or suspension, so these fields are
            // cleared. Otherwise a stale period end could make the effective status read as active
            // or past due.
            sub.CurrentPeriodStartUtc = sub.CurrentPeriodEndUtc = sub.CancelledAtUtc = sub.SuspendedAtUtc = null;
            sub.SuspensionReason = null;
            sub.MrrAmount = 0m;
            sub.CustomMaxDevices = sub.CustomDesktopDevices = sub.CustomMobileDevices = null;

            if (isNew) _db.Subscriptions.Add(sub);
        }
        else
        {
            // ---- Plan + term: grant (or correct) an active paid period. ----
            var plan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == input.PlanId && p.IsActive, ct);
            if (plan is null) return Error.NotFound("Selected plan not found or is not available.");

            sub ??= new Domain.Subscriptions.Subscription { OwnerUserId = ownerUserId };
            if (isNew) _db.Subscriptions.Add(sub);

            // A term outside 1 to 60 months is rejected before any field is written, but a new row
            // has already been added to the context at this point. A null term passes this check
            // and falls through to the caller's billing cycle.
            if (input.TermMonths is < 1 or > 60)
                return Error.Validation("The term must be between 1 and 60 months.");
            // With a term, the largest cycle that fits into it is used. Without one, the
            // caller's billing cycle stands.
            var cycle = input.TermMonths is { } term
                ? BillingCycles.All
                    .Where(c => BillingCycles.Months(c) <= term)
                    .OrderByDescending(BillingCycles.Months)
                    .First()
                : input.BillingCycle;

            if (new[] { input.MaxDevices, input.DesktopDevices, input.MobileDevices }.Any(n => n is < 0 or > 100))
                return Error.Validation("Devices must be between 0 and 100.");

            SubscriptionService.Activate(sub, plan, cycle, now, discount: 0m, termMonths: input.TermMonths);

            // Device overrides.
            sub.CustomMaxDevices = input.MaxDevices;
            sub.CustomDesktopDevices = input.DesktopDevices;
            sub.CustomMobileDevices = input.MobileDevices;

            // Clears a prior suspension.
            sub.SuspendedAtUtc = null;
            sub.SuspensionReason = null;

            // ---- The money. Without a payment, a free operator grant is recorded. ----
            var payment = input.Payment ?? new OfflinePaymentInput("free", 0m, null, "Operator grant (complimentary/test access)");
            var input_validation = payment.Validate();
            if (input_validation is not null) return Error.Validation(input_validation);

            // Recognised monthly rate. Complimentary recognises nothing. Over the covered window, so a
            // granted year is not booked as 12 months of income against one outlay.
            sub.MrrAmount = payment.IsComplimentary
                ? 0m
                : decimal.Round(payment.Received / BillingCycles.CoveredMonths(cycle, sub.PeriodBonusMonths), 2);

            _db.SubscriptionPayments.Add(new SubscriptionPayment
            {
                SubscriptionId = sub.Id,
                PlanId = plan.Id,
                BillingCycle = cycle,
                Amount = payment.Received,
                DiscountAmount = payment.Discount,
                CreditApplied = 0m,
                CurrencyCode = plan.CurrencyCode,
                Provider = payment.Method switch
                {
                    "bkash" => SubscriptionPaymentProvider.Bkash,
                    "nagad" => SubscriptionPaymentProvider.Nagad,
                    _ => SubscriptionPaymentProvider.Manual,
                },
                MethodKey = "offline:" + payment.Method,
                MethodLabel = OfflinePaymentInput.Label(payment.Method),
                TrxId = string.IsNullOrWhiteSpace(payment.Reference) ? null : payment.Reference.Trim(),
                Status = PaymentVerificationStatus.Verified,
                Note = string.IsNullOrWhiteSpace(payment.Note)
                    ? "Operator grant · " + OfflinePaymentInput.Label(payment.Method)
                    : payment.Note.Trim(),
                SubmittedAtUtc = now,
                ReviewedByUserId = actorUserId,
                ReviewedAtUtc = now,
            });
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success(sub.Id);
    }

    private async Task<Result<AdminSubscriptionDto>> RequireDtoAsync(Guid ownerUserId, CancellationToken ct)
        => await LoadDtoAsync(ownerUserId, ct) is { } dto
            ? Result.Success(dto)
            : Error.NotFound("No subscription found for this account.");

    /// <summary>Effective status: row says trialing but trial end has passed → past_due;
    /// row says active but period end has passed → past_due. Same as tenant-facing views.</summary>
    private async Task<AdminSubscriptionDto?> LoadDtoAsync(Guid ownerUserId, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == ownerUserId)
            .OrderByDescending(s => s.CreatedAtUtc)
            .Select(s => new SubRow(s.Id, s.OwnerUserId, s.Owner.Email, s.Owner.Name,
                s.PlanId, s.Plan.Code, s.Plan.Name, s.MrrAmount, s.BillingCycle, s.Status,
                s.TrialEndUtc, s.CurrentPeriodStartUtc, s.CurrentPeriodEndUtc, s.SuspendedAtUtc, s.SuspensionReason, s.CreatedAtUtc))
            .FirstOrDefaultAsync(ct);

        // Only the newest subscription by CreatedAtUtc is shown. It goes through the same row
        // builder as lists, so one account gets the same metrics as in a list.
        return sub is null ? null : (await BuildRowsAsync([sub], ct))[0];
    }

    private static SubscriptionStatus EffectiveStatus(SubRow r) =>
        SubscriptionState.At(r.Status, r.TrialEndUtc, r.CurrentPeriodEndUtc, DateTimeOffset.UtcNow);

    private static bool IsPaidNow(SubRow r) => EffectiveStatus(r) == SubscriptionStatus.Active;

    private async Task<IReadOnlyList<AdminSubscriptionDto>> BuildRowsAsync(IReadOnlyList<SubRow> rows, CancellationToken ct)
    {
        var ownerIds = rows.Select(r => r.OwnerUserId).Distinct().ToList();

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var metrics = await _db.TenantUsageMetrics.AsNoTracking()
            .Where(m => ownerIds.Contains(m.OwnerUserId) && m.UsageDate <= today)
            .GroupBy(m => m.OwnerUserId)
            .Select(g => new
            {
                OwnerUserId   = g.Key,
                UserCount     = g.Max(m => m.UserCount),
                StorageBytes  = g.OrderByDescending(m => m.UsageDate).First().StorageBytes,
                InvoiceCount  = g.Sum(m => m.InvoiceCount),
                SaleAmount    = g.Sum(m => m.SaleAmount),
                GrossProfit   = g.Sum(m => m.GrossProfit),
                NetProfit     = g.Sum(m => m.NetProfit),
                LiveForSeconds = g.Sum(m => m.LiveForAppSeconds),
            })
            .ToDictionaryAsync(m => m.OwnerUserId, ct);

        // Current SMS balance per tenant — the admin customer pages show spend, so they must
        // show the balance it draws down. Absent rows = zero balance.
        var smsBalances = await _db.TenantSmsWallets.AsNoTracking()
            .Where(w => ownerIds.Contains(w.OwnerUserId))
            .ToDictionaryAsync(w => w.OwnerUserId, w => w, ct);

        var onlineLimit = NotificationDefaults.TenantOnlineWindow;
        // Only sessions active within the online window are counted. ActiveCount covers web and
        // desktop sessions only, while OnlineCount counts any platform with IsOnline set.
        var sessionCutoff = DateTimeOffset.UtcNow.Subtract(onlineLimit);
        var sessionStats = await _db.UserSessions.AsNoTracking()
            .Where(s => ownerIds.Contains(s.OwnerUserId) && s.LastActivityAtUtc >= sessionCutoff)
            .GroupBy(s => s.OwnerUserId)
            .Select(g => new
            {
                OwnerUserId = g.Key,
                ActiveCount = g.Count(s => s.Platform == (int)SessionPlatform.Web || s.Platform == (int)SessionPlatform.Desktop),
                OnlineCount = g.Count(s => s.IsOnline),
            })
            .ToDictionaryAsync(g => g.OwnerUserId, ct);

        return rows.Select(r =>
        {
            // An account with no metrics, wallet or recent sessions gets null here, and every
            // derived field falls back to zero.
            metrics.TryGetValue(r.OwnerUserId, out var m);
            smsBalances.TryGetValue(r.OwnerUserId, out var wallet);
            sessionStats.TryGetValue(r.OwnerUserId, out var stats);

            return new AdminSubscriptionDto(
                r.SubscriptionId,
                r.OwnerUserId,
                r.Email,
                r.Name,
                r.PlanId,
                r.PlanCode,
                r.PlanName,
                r.MrrAmount,
                r.BillingCycle,
                EffectiveStatus(r),
                r.TrialEndUtc,
                r.CurrentPeriodStartUtc,
                r.CurrentPeriodEndUtc,
                IsPaidNow(r),
                r.SuspendedAtUtc,
                r.SuspensionReason,
                r.CreatedAtUtc,
                m?.UserCount     ?? 0,
                m?.StorageBytes  ?? 0L,
                m?.InvoiceCount  ?? 0,
                m?.SaleAmount    ?? 0m,
                m?.GrossProfit   ?? 0m,
                m?.NetProfit     ?? 0m,
                m?.LiveForSeconds ?? 0,
                stats?.ActiveCount ?? 0,
                stats?.OnlineCount ?? 0,
                wallet?.Balance ?? 0L);
        }).ToList();
    }

    public async Task<Result<AnnouncementResult>> BroadcastAsync(SendAnnouncement input, Guid? targetUserId, Guid sentByUserId, CancellationToken ct)
    {
        // The audience is clamped before it is used, so the stored kind and plan match what the
        // targeting below restricts to.
        var audience = NotificationAudience.Clamp(input.Audience);

        // Clamp on the tenant FK length, not the display title: an announcement title may run to
        // MaxTitleLength, but its Digest row only stores MaxTenantTitleLength characters, so a
        // longer display title would build an over-long Digest and crash SaveChanges.
        var announcement = new Announcement
        {
            AudienceKind = (AnnouncementAudienceKind)audience.Kind,
            PlanId = audience.PlanId,
            Title = Clip(input.Title, Domain.Notifications.Digest.MaxTenantTitleLength),
            Message = Clip(input.Message, Domain.Notifications.Digest.MaxTenantMessageLength),
            ActionUrl = Clip(input.ActionUrl, Domain.Notifications.Digest.MaxTenantActionUrlLength),
            ImageUrl = Clip(input.ImageUrl, Domain.Notifications.Digest.MaxTenantActionUrlLength),
            PushTitle = Clip(input.PushTitle, Domain.Notifications.Digest.MaxTenantTitleLength),
            PushMessage = Clip(input.PushMessage, Domain.Notifications.Digest.MaxTenantMessageLength),
            PushActionUrl = Clip(input.PushActionUrl, Domain.Notifications.Digest.MaxTenantActionUrlLength),
            HighPriority = input.HighPriority,
            TargetUserId = targetUserId,
            Channels = input.Channels & AnnouncementChannels.All,
            Status = AnnouncementStatus.Queued,
            SentByUserId = sentByUserId,
        };
        _db.Announcements.Add(announcement);
        // The announcement is saved first so it has an id before in-app rows, audit entries and
        // push work items reference it.
        await _db.SaveChangesAsync(ct);

        var resolver = new SubscriptionChannelResolver(_db);
        var planCode = audience.PlanId is null
            ? null
            : await _db.Plans.AsNoTracking()
                .Where(plan => plan.Id == audience.PlanId)
                .Select(plan => plan.Code)
                .FirstOrDefaultAsync(ct);

        // In-app delivery is immediate and tenant-scoped. The retrying background digest/cloud
        // pushers should never need to wait on external provider latency or reconstruct a
        // broadcast from a noisy audit row.
        var changes = await resolver.ComputeAsync();
        // The resolver's changes are narrowed to the requested audience before any channel uses
        // them. Every later channel reuses this same restricted set.
        NotificationTargeting.RestrictToAudience(changes, audience);
        var inAppResult = (announcement.Channels & AnnouncementChannels.InApp) == 0
            ? AnnouncementPublisher.InAppResult.None
            : await new AnnouncementPublisher(_db, resolver).AddInAppAsync(announcement, changes);
        MarkPersistentDelivery(announcement, inAppResult, PlatformLogEntry.ChannelInApp);

        // Desktop accounts marked for a cloud refresh are signalled to the cloud and push
        // delivery workers.
        if ((announcement.Channels & AnnouncementChannels.CloudPush) != 0 && resolver.PushDirtyDesktopAccounts(changes) > 0)
        {
            // Pending desktop refresh work is saved before the notification is sent, so a worker
            // woken by pg_notify finds the rows.
            await _db.SaveChangesAsync();
            try
            {
                await _db.Database.ExecuteSqlAsync(
                    $"""
                    SELECT pg_notify({CloudPushJob.NotifyChannel}, {CloudPushJob.QueuedPayload});
                    SELECT pg_notify({PushDeliveryJob.NotifyChannel}, {PushDeliveryJob.QueuedPayload});
                    """,
                    ct);
            }
            catch (InvalidOperationException)
            {
                // Non-transactional test/provider path; the durable poll still finds the work.
            }
        }

        await new PlatformAuditWriter(_db).WriteAsync(
            PlatformAuditAction.SubscriptionBroadcasted,
            sentByUserId.ToString(),
            "Broadcast",
            targetUserId?.ToString() ?? audience.Description,
            $"{(targetUserId is null ? audience.Description : "Direct message")} · {announcement.Title}",
            new
            {
                announcement.Id,
                audience = NotificationAudience.Name(audience.Kind),
                audience.PlanId,
                planCode,
                targetUserId,
                announcement.Title,
                announcement.Message,
                announcement.ActionUrl,
                announcement.ImageUrl,
                channels = announcement.Channels,
                channelNames = AnnouncementChannels.Names(announcement.Channels),
                announcement.HighPriority,
                announcement.InAppRecipientCount,
                announcement.PushRecipientCount,
            },
            ct);
        // This save persists the in-app counts and the audit entry before the slower web push and
        // FCM target resolution runs.
        await _db.SaveChangesAsync(ct);

        // Web Push stays in the database outbox. It can take hours under a large fanout and must
        // survive process restart, queue saturation, and vendor backoff without pinning a worker.
        var accepted = announcement.Channels;
        var webTargets = (accepted & AnnouncementChannels.WebPush) == 0
            ? await ((AnnouncementPublisher?)null).ResolveSubscriptionTargetsAsync()
            : await new AnnouncementPublisher(_db).ResolveSubscriptionTargetsAsync(announcement, changes);
        var webWorkItems = webTargets.Recipients.Count;
        MarkPersistentDelivery(announcement, accepted, webTargets, AnnouncementChannels.WebPush, PlatformLogEntry.ChannelWebPush);
        // Workers are only woken when there are both recipients and templates. Otherwise web push
        // leaves nothing to deliver.
        if (webTargets.Recipients.Count > 0 && webTargets.Templates.Count > 0)
        {
            try
            {
                await _db.Database.ExecuteSqlAsync($"SELECT pg_notify({PushDeliveryJob.NotifyChannel}, {PushDeliveryJob.QueuedPayload})", ct);
            }
            catch (InvalidOperationException)
            {
                // Non-transactional provider/test path. The durable poll still finds the work.
            }
        }

        // Android follows the same crash-safe boundary as Desktop: the tenant DB owns each Data-only
        // FCM request until a 2xx/logged terminal/poison transition.
        var fcmTargets = (accepted & AnnouncementChannels.FcmPush) == 0
            ? await ((AnnouncementPublisher?)null).ResolveFcmTargetsAsync()
            : await new AnnouncementPublisher(_db).ResolveFcmTargetsAsync(announcement, changes);
        var fcmWorkItems = fcmTargets.Recipients.Count;
        MarkPersistentDelivery(announcement, accepted, fcmTargets, AnnouncementChannels.FcmPush, PlatformLogEntry.ChannelFcmPush);
        if (fcmTargets.Recipients.Count > 0)
        {
            try
            {
                await _db.Database.ExecuteSqlAsync($"SELECT pg_notify({PushDeliveryJob.NotifyChannel}, {PushDeliveryJob.QueuedPayload})", ct);
            }
            catch (InvalidOperationException)
            {
                // Non-transactional provider/test path. The durable poll still finds the work.
            }
        }

        // The announcement counts as Sent if any channel other than digest was requested, or if
        // any push work items were queued. Digest alone with no work items is marked Failed.
        announcement.Status = (accepted & ~AnnouncementChannels.Digest) != 0 || webWorkItems > 0 || fcmWorkItems > 0
            ? AnnouncementStatus.Sent
            : AnnouncementStatus.Failed;
        if (announcement.Status == AnnouncementStatus.Failed)
        {
            // The error text depends on whether digest was among the requested channels.
            announcement.Error = (announcement.Channels & AnnouncementChannels.Digest) != 0 ? "No active tenant recipients." : "No eligible channel recipients.";
        }

        _db.PlatformLogEntries.AddRange([
            new PlatformLogEntry
            {
                Level = PlatformLogLevel.Audit,
                Category = PlatformLogCategory.Notification,
                Action = APlatformAuditLog.SubscriptionBroadcasted,
                Message = "Notification broadcast accepted.",
                ActorId = sentByUserId,
                SubjectId = announcement.Id,
                PropertiesJson = System.Text.Json.JsonSerializer.Serialize(new { announcement.HighPriority, announcement.Channels, audience.Kind }),
            },
            // Durable work-unit counters. Digest and provider accepted counts are separate
            // operational states, not one ambiguous "sent" number.
            new() { Level = PlatformLogLevel.Info, Category = PlatformLogCategory.Notification, Action = PlatformLogEntry.DeliveryQueued, Message = "In-app notification recipients queued.", SubjectId = announcement.Id, PropertiesJson = $"{{\"channel\":\"in_app\",\"recipients\":{announcement.InAppRecipientCount}}}" },
            new() { Level = PlatformLogLevel.Info, Category = PlatformLogCategory.Notification, Action = PlatformLogEntry.DeliveryQueued, Message = "Web Push recipients queued.", SubjectId = announcement.Id, PropertiesJson = $"{{\"channel\":\"web_push\",\"recipients\":{webWorkItems}}}" },
            new() { Level = PlatformLogLevel.Info, Category = PlatformLogCategory.Notification, Action = PlatformLogEntry.DeliveryQueued, Message = "Desktop Cloud refresh recipients queued.", SubjectId = announcement.Id, PropertiesJson = $"{{\"channel\":\"cloud_push\",\"recipients\":{resolver.PushDirtyDesktopAccounts(changes)}}}" },
            new() { Level = PlatformLogLevel.Info, Category = PlatformLogCategory.Notification, Action = PlatformLogEntry.DeliveryQueued, Message = "FCM recipients queued.", SubjectId = announcement.Id, PropertiesJson = $"{{\"channel\":\"fcm_push\",\"recipients\":{fcmWorkItems}}}" },
            new() { Level = PlatformLogLevel.Info, Category = PlatformLogCategory.Notification, Action = PlatformLogEntry.DeliveryQueued, Message = "Email digest recipients queued.", SubjectId = announcement.Id, PropertiesJson = $"{{\"channel\":\"digest\",\"recipients\":{announcement.DigestRecipientCount}}}" },
        ]);
        await _db.SaveChangesAsync(ct);

        return Result.Success(new AnnouncementResult(
            announcement.Id,
            announcement.InAppRecipientCount,
            announcement.PushRecipientCount,
            announcement.DigestRecipientCount,
            webWorkItems + fcmWorkItems));
    }

    /// <summary>
    /// The caller chooses how many announcements to list. They are returned newest first.
    /// </summary>
    public async Task<IReadOnlyList<AnnouncementSummaryDto>> ListAnnouncementsAsync(int take, CancellationToken ct) =>
        await _db.Announcements.AsNoTracking()
            .OrderByDescending(a => a.CreatedAtUtc)
            .Take(take)
            .Select(a => new AnnouncementSummaryDto(
                a.Id,
                a.AudienceKind,
                a.PlanId,
                a.Title,
                a.Message,
                a.Channels,
                a.HighPriority,
                a.TargetUserId,
                a.WebPushRecipientCount,
                a.FcmPushRecipientCount,
                a.InAppRecipientCount,
                a.DigestRecipientCount,
                a.WebPushAttemptedAtUtc,
                a.WebPushLastCompletedAtUtc,
                a.WebPushCompletionState,
                a.FcmPushAttemptedAtUtc,
                a.FcmPushLastCompletedAtUtc,
                a.FcmPushCompletionState,
                a.Status,
                a.Error,
                a.CreatedAtUtc))
            .ToListAsync(ct);

    private sealed partial record SubRow(
        Guid SubscriptionId,
        Guid OwnerUserId,
        string Email,
        string Name,
        Guid PlanId,
        string PlanCode,
        string PlanName,
        decimal MrrAmount,
        BillingCycle BillingCycle,
        SubscriptionStatus Status,
        DateTimeOffset? TrialEndUtc,
        DateTimeOffset? CurrentPeriodStartUtc,
        DateTimeOffset? CurrentPeriodEndUtc,
        DateTimeOffset? SuspendedAtUtc,
        string? SuspensionReason,
        DateTimeOffset CreatedAtUtc);
}
