/*
 * Creates one-day demo accounts, each with its own copy of a template shop, and erases them when
 * they expire or when the visitor ends them. StartAsync reads the trade-to-template map from a
 * platform setting and checks two live-session limits. It then writes the user, session, role,
 * subscription and cloned shop in separate saves across two database contexts, and issues tokens
 * last. A clone failure erases the partly built account through AccountPurgeService.
 * DemoSweepHostedService opens a new DI scope on each timer tick, resolves DemoService there and
 * calls SweepAsync, which erases expired sessions in batches.
 */
using System.Text.Json;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Api.Security.DataOps;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Demo;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Aegis.Security.Application.Auth;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Models;
using Aegis.Security.Infrastructure.Persistence;
using AegisRole = Aegis.Security.Core.Entities.AegisRole;
using AegisUser = Aegis.Security.Core.Entities.AegisUser;
using SellerRoles = BusinessPlatform.Application.Security.PlatformRoles;
using MediatR;
using Aegis.Security.Application.Dtos;

namespace BusinessPlatform.Api.Demo;

/// <summary>
/// <para>Демо-учётка для анонимных посетителей с лендинга. На каждое нажатие «Попробовать демо»
/// <see cref="StartAsync"/> заводит отдельного демо-пользователя, выпускает ему пару токенов и
/// разворачивает готовый шоп — клон шаблона. Демо живёт сутки: фоновый
/// <see cref="DemoSweepHostedService"/> стирает просроченные через
/// <see cref="AccountPurgeService.EraseDemoAccountAsync"/>.</para>
///
/// <para>Демо-пользователь получает роль владельца (Owner) и пробную подписку на активный план
/// с наибольшим <c>DisplayOrder</c>.</para>
///
/// <para>Шаблоны — JSON в <c>platform_settings</c> под ключом <see cref="TemplatesKey"/>:
/// отрасль → шаблон. Пока для отрасли нет шаблона, демо для неё недоступно.</para>
/// </summary>
public sealed class DemoService
{
    /// <summary>«<c>platform_settings</c>» — JSON-объект <c>{ trade: { BusinessId, AsOf } }</c>.</summary>
    public const string TemplatesKey = "demo.templates";

    /// <summary>Домен демо-логина; по нему <see cref="IsDemoEmail"/> узнаёт демо-аккаунт.</summary>
    public const string EmailDomain = "@demo.cytanex";

    /// <summary>Отрасли, для которых предлагается демо.</summary>
    public static readonly string[] Trades = ["grocery", "pharmacy", "wholesale", "clothing", "footwear", "electronics", "hardware", "fcommerce", "agro"];

    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase, so stored
    /// keys like "businessId" bind to DemoTemplate properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// StartAsync saves these two contexts separately, so rows written before a later failure stay
    /// in place; only the clone step undoes them by erasing the account.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly AegisDbContext _aegis;
    private readonly IMediator _mediator;
    private readonly ITokenService _tokens;
    private readonly IPermissionEvaluator _permissionEvaluator;
    private readonly IAccountProfileService _profiles;
    private readonly IPlatformSettingsService _settings;
    private readonly BusinessSnapshotService _snapshots;
    private readonly AccountPurgeService _purge;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<DemoService> _log;

    /// <summary>Срок жизни демо — сутки.</summary>
    private static readonly TimeSpan Life = TimeSpan.FromDays(1);

    /// <summary>Создаёт сервис демо с его зависимостями (БД, Aegis, токены, снимки, стирание, конфиг).</summary>
    public DemoService(AppDbContext db, AegisDbContext aegis, IMediator mediator,
        ITokenService tokens, IPermissionEvaluator permissionEvaluator, IAccountProfileService profiles,
        IPlatformSettingsService settings, BusinessSnapshotService snapshots, AccountPurgeService purge,
        Microsoft.Extensions.Configuration.IConfiguration config, ILogger<DemoService> log)
    {
        _db = db;
        _aegis = aegis;
        _mediator = mediator;
        _tokens = tokens;
        _permissionEvaluator = permissionEvaluator;
        _profiles = profiles;
        _settings = settings;
        _snapshots = snapshots;
        _purge = purge;
        _config = config;
        _log = log;
    }

    /// <summary>Возвращает <see langword="true"/>, если адрес оканчивается на <see cref="EmailDomain"/>
    /// (без учёта регистра).</summary>
    public static bool IsDemoEmail(string? email) =>
        email is not null && email.EndsWith(EmailDomain, StringComparison.OrdinalIgnoreCase);

    /// <summary>Текущие шаблоны демо из платформенных настроек. Невалидный JSON логируется и даёт
    /// пустой набор.</summary>
    public async Task<IReadOnlyDictionary<string, DemoTemplate>> TemplatesAsync(CancellationToken ct)
    {
        var raw = await _settings.GetAsync(TemplatesKey, ct);
        // A missing or blank setting means no templates, without calling the deserializer.
        if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, DemoTemplate>();
        try
        {
            // A stored literal null deserializes to null, which also becomes an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, DemoTemplate>>(raw, Json) ?? new Dictionary<string, DemoTemplate>();
        }
        catch (JsonException)
        {
            _log.LogError("Platform setting {Key} is not valid JSON; no demo shops are offered.", TemplatesKey);
            return new Dictionary<string, DemoTemplate>();
        }
    }

    /// <summary>Записывает или убирает одну пару.</summary>
    public async Task SetTemplateAsync(string trade, DemoTemplate? template, CancellationToken ct)
    {
        // The copy makes the read-only result editable. If the stored JSON is invalid,
        // TemplatesAsync returns an empty map, so this write replaces the whole setting with just
        // this one pair.
        var all = new Dictionary<string, DemoTemplate>(await TemplatesAsync(ct));
        // The trade key is used as given, with the default case-sensitive comparer, so StartAsync
        // only finds keys that are already trimmed and lower-case. Removing an absent key does
        // nothing.
        if (template is null) all.Remove(trade);
        else all[trade] = template;
        await _settings.SetAsync(TemplatesKey, JsonSerializer.Serialize(all, Json), ct);
    }

    /// <summary>
    /// Заводит демо-посетителя: регистрация, роль Owner, подтверждённый email, пробная подписка, клон
    /// шаблона, токены и строка <c>demo_sessions</c>. Нет шаблона для отрасли — NotFound; превышены
    /// лимиты или клон не удался — Conflict.
    /// </summary>
    public async Task<Result<DemoStarted>> StartAsync(string trade, string? ip, string? userAgent, CancellationToken ct)
    {
        // A null trade becomes empty, and other input is trimmed and lower-cased before lookup, so
        // " Grocery " matches the "grocery" key.
        trade = (trade ?? "").Trim().ToLowerInvariant();
        var templates = await TemplatesAsync(ct);
        if (!templates.TryGetValue(trade, out var template))
            return Error.NotFound("That demo shop isn't ready yet — please pick another one.");

        var now = DateTimeOffset.UtcNow;
        // These are read from configuration on every call and fall back to 40 and 3 when not set.
        int maxLive = _config.GetValue("Demo:MaxLive", 40);
        int maxPerAddress = _config.GetValue("Demo:MaxPerAddress", 3);
        // This counts unexpired sessions across all visitors. With the default of 40, a request
        // arriving while 40 are live is refused.
        if (await _db.DemoSessions.CountAsync(d => d.ExpiresAtUtc > now, ct) >= maxLive)
            return Error.Conflict("Many people are trying the demo right now — please try again in a few minutes.");
        // With no IP address the per-address limit is skipped, and only the global limit applies.
        if (ip is not null && await _db.DemoSessions.CountAsync(d => d.IpAddress == ip && d.ExpiresAtUtc > now, ct) >= maxPerAddress)
            return Error.Conflict("You already have demo shops open. Finish one first, or try again tomorrow.");

        // Six random bytes give twelve lower-case hex characters, so the login is "demo_" plus 12
        // characters, for 17 in all.
        string handle = "demo_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        string email = handle + EmailDomain;
        // 24 random bytes encode to 32 Base64 characters, and the fixed 4-character suffix brings
        // the password to 36. The suffix ensures upper-case, lower-case, digit and symbol
        // characters are present whatever the random part contains.
        string password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)) + "aA1!";

        // The command's reply is not used. The new user is read back by upper-cased user name, and
        // FirstAsync throws if no such user is found.
        await _mediator.Send(new RegisterUserCommand(handle, email, password, "Demo visitor"), ct);
        var user = await _aegis.Users.FirstAsync(u => u.NormalizedUserName == handle.ToUpperInvariant(), ct);
        var expires = now + Life;
        // The Version 7 GUID is a placeholder that the clone step replaces. Saving the session now
        // makes it count toward both limits and lets the sweep find it by expiry, even if later
        // steps fail.
        var session = new DemoSession
        {
            UserId = user.Id,
            BusinessId = Guid.CreateVersion7(),
            Trade = trade,
            CreatedAtUtc = now,
            ExpiresAtUtc = expires,
            IpAddress = ip,
        };
        _db.DemoSessions.Add(session);
        await _db.SaveChangesAsync(ct);

        // If no Owner role exists, no role is added, and the following save has nothing to write
        // from this block.
        var ownerRole = await _aegis.Roles.FirstOrDefaultAsync(r => r.NormalizedName == SellerRoles.Owner.ToUpperInvariant(), ct);
        if (ownerRole is not null)
            _aegis.UserRoles.Add(new Aegis.Security.Core.Entities.Joins.UserRole
            {
                UserId = user.Id,
                RoleId = ownerRole.Id,
                AssignedAt = now,
            });
        await _aegis.SaveChangesAsync(ct);
        await _profiles.MarkEmailVerifiedAsync(user.Id, email, "Demo visitor", ct);

        // FirstAsync throws when no plan is active. The trial then ends at the same moment the
        // demo expires.
        var plan = await _db.Plans
            .Where(p => p.IsActive)
            .OrderByDescending(p => p.DisplayOrder)
            .FirstAsync(ct);
        _db.Subscriptions.Add(new Subscription
        {
            OwnerUserId = user.Id,
            PlanId = plan.Id,
            BillingCycle = BillingCycle.Monthly,
            Status = SubscriptionStatus.Trialing,
            TrialStartUtc = now,
            TrialEndUtc = expires,
        });
        await _db.SaveChangesAsync(ct);

        // Сдвиг дат шаблона от его AsOf к сегодняшнему дню.
        int shift = DateOnly.FromDateTime(now.UtcDateTime).DayNumber - template.AsOf.DayNumber;
        // IgnoreQueryFilters lets the template business be found even when global filters on
        // Businesses would hide it. A null name means the template row is gone.
        string? templateName = await _db.Businesses.IgnoreQueryFilters()
            .Where(b => b.Id == template.BusinessId)
            .Select(b => b.Name)
            .FirstOrDefaultAsync(ct);
        try
        {
            // Throwing here sends a missing template through the same cleanup path as a failed
            // clone.
            if (templateName is null)
                throw new BusinessSnapshotException("The demo template is missing.");
            session.BusinessId = await _snapshots.CloneAsync(template.BusinessId, user.Id, templateName, shift,
                ct: ct);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Demo clone of {Trade} ({TemplateId}) failed.", trade, template.BusinessId);
            await _purge.EraseDemoAccountAsync(user.Id, "Demo could not be opened", CancellationToken.None);
            return Error.Conflict("The demo shop couldn't be opened just now — please try again.");
        }

        // The "n" format writes the session id as 32 hex digits without hyphens, which ties the
        // token label to this demo session.
        var pair = await _tokens.IssueAsync(user, $"demo:{session.Id:n}", ip, userAgent, "Demo", ct);
        // Roles are read after the assignment was saved, so Owner appears here whenever that role
        // existed.
        var roles = await _aegis.UserRoles.Where(r => r.UserId == user.Id).Select(r => r.Role.Name).ToListAsync(ct);
        var perms = await _permissionEvaluator.GetEffectiveStringsAsync(user.Id, ct);
        var tokens = new DemoTokens(
            pair.AccessToken,
            pair.RefreshToken,
            (int)pair.ExpiresIn.TotalSeconds,
            pair.RefreshExpiresAt,
            new UserDto(user.Id, user.UserName, user.Email, user.DisplayName, user.EmailConfirmed, user.TwoFactorEnabled,
                user.CreatedAt, user.LastLoginAt, user.Status.ToString(), roles, perms.ToList(), user.AvatarUrl));

        _log.LogInformation("Demo {Trade} started: user {UserId}, shop {BusinessId}.", trade, user.Id, session.BusinessId);
        return Result.Success(new DemoStarted(tokens, session.BusinessId, trade, expires));
    }

    /// <summary>
    /// Стирает демо-учётку по запросу посетителя через <see cref="AccountPurgeService.EraseDemoAccountAsync"/>.
    /// </summary>
    public Task<bool> FinishAsync(Guid userId, CancellationToken ct)
        => _purge.EraseDemoAccountAsync(userId, "Demo finished by the visitor", ct);

    /// <summary>
    /// Чистит просроченные демо. Лимитирует пачку итерации в 50, чтобы проход когда-нибудь
    /// завершился; следующий цикл довершает остаток.
    /// </summary>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Oldest expiries come first, and at most 50 user ids are taken per call. AsNoTracking
        // fits here because only ids are read.
        var ids = await _db.DemoSessions.AsNoTracking()
            .Where(d => d.ExpiresAtUtc <= now)
            .OrderBy(d => d.ExpiresAtUtc)
            .Select(d => d.UserId)
            .Take(50)
            .ToListAsync(ct);
        int erased = 0;
        foreach (var id in ids)
        {
            try
            {
                // Only erasures that return true are counted, so the result can be smaller than
                // the batch size.
                if (await _purge.EraseDemoAccountAsync(id, "Demo expired", ct)) erased++;
            }
            catch (Exception ex)
            {
                // Одно упавшее стирание не прерывает пачку; строка повторяется в следующий проход.
                _log.LogWarning(ex, "Demo sweep could not erase {UserId}; it is retried next run.", id);
            }
        }
        return erased;
    }
}

/// <summary>
/// Таймер чистки демо: первый проход через 2 минуты после старта, дальше по <see cref="Interval"/>.
/// Неудача логируется, следующий тик пробует снова.
/// </summary>
public sealed class DemoSweepHostedService(
    Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes,
    ILogger<DemoSweepHostedService> log) : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Sweeps run 15 minutes apart after the first pass.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // If shutdown is requested during the initial delay, the service exits without sweeping.
        try { await Task.Delay(TimeSpan.FromMinutes(2), ct); }
        catch (OperationCanceledException) { return; }
        // The do-while runs the first sweep straight after the delay, then once per timer tick.
        // The loop ends when the tick wait observes cancellation.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                // Each pass gets a new scope, so DemoService and its database contexts are created
                // fresh and disposed with that pass.
                await using var scope = scopes.CreateAsyncScope();
                var svc = scope.ServiceProvider.GetRequiredService<DemoService>();
                int n = await svc.SweepAsync(ct);
                if (n > 0) log.LogInformation("Demo sweep erased {Count} expired demo(s).", n);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure is logged and the loop continues, so the next tick tries
                // again.
                log.LogWarning(ex, "Demo sweep failed; retrying next run.");
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}

/// <summary>Outcome of <see cref="DemoService.StartAsync"/>.</summary>
public sealed record DemoStarted(
    DemoTokens Tokens,
    Guid BusinessId,
    string Trade,
    DateTimeOffset ExpiresAtUtc);
