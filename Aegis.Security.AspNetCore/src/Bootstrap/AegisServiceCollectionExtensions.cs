/*
 * Registers the Aegis security stack in one call. That covers options from the Aegis section,
 * persistence, caching, hashing, JWT issuing and validation, permission evaluation, the Aegis
 * authorization pieces, MediatR with validation, controllers from this assembly, and hosted
 * services for migration, seeding, route discovery and audit writing. It returns an AegisBuilder
 * with the service collection and the options read at registration.
 */
using Aegis.Security.AspNetCore.Authentication;
using Aegis.Security.AspNetCore.Authorization;
using Aegis.Security.AspNetCore.Auditing;
using Aegis.Security.AspNetCore.Conventions;
using Aegis.Security.AspNetCore.Filters;
using Aegis.Security.AspNetCore.Routing;
using Aegis.Security.Application;
using Aegis.Security.Application.Behaviors;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Options;
using Aegis.Security.Infrastructure.Authorization;
using Aegis.Security.Infrastructure.Caching;
using Aegis.Security.Infrastructure.Security;
using Aegis.Security.Infrastructure.Persistence;
using Aegis.Security.Infrastructure.Seeding;
using Aegis.Security.Infrastructure.Services;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Aegis.Security.AspNetCore.Bootstrap;

public static class AegisServiceCollectionExtensions
{
    public static AegisBuilder AddAegisSecurity(this IServiceCollection services, IConfiguration config)
    {
        var section = config.GetSection("Aegis");
        services.Configure<AegisOptions>(section);
        // Read eagerly because the route prefix convention and the returned builder need values
        // before the container exists; a missing section yields a default AegisOptions.
        var opts = section.Get<AegisOptions>() ?? new AegisOptions();

        services.AddHttpContextAccessor();
        services.AddSingleton<IAegisClock, SystemAegisClock>();

        // Cross-cutting
        services.AddScoped<ITenantContext, HttpTenantContext>();
        services.AddScoped<IAegisUserContext, HttpAegisUserContext>();
        services.AddSingleton<IAegisDbProvider, NullAegisDbProvider>();
        services.AddScoped<AegisSaveChangesInterceptor>();

        // Persistence + seeding
        services.AddScoped<IAegisRepo, EfAegisRepo>();
        services.AddScoped<IAegisSeeder, AegisSeeder>();

        // Cache
        services.AddMemoryCache();
        services.AddSingleton<IAegisCache, MemoryAegisCache>();

        // Password hashing (Argon2id)
        services.AddSingleton<IPasswordHasher>(_ => new Argon2idPasswordHasher());

        // Identity extras
        services.AddSingleton<IOtpService, TotpService>();
        // TryAdd keeps any implementation the host registered before this call.
        services.TryAddScoped<IPasswordResetNotifier, NullPasswordResetNotifier>();
        services.TryAddScoped<IAegisSessionPolicy, NullAegisSessionPolicy>();

        // JWT + key management
        services.AddSingleton<ISigningKeyProvider, SigningKeyProvider>();
        services.AddScoped<ITokenService, JwtTokenService>();
        services.AddSingleton<IRefreshTokenHasher, Sha256RefreshTokenHasher>();
        services.AddSingleton<IAegisSessionRevocationStore, CacheSessionRevocationStore>();

        // Permission and menu evaluation
        services.AddScoped<IPermissionEvaluator, PermissionEvaluator>();
        services.AddScoped<IMenuBuilder, MenuBuilder>();
        services.AddScoped<IDomainEventDispatcher, DomainEventDispatcher>();
        services.AddScoped<IPolicyEvaluator, PolicyEvaluator>();

        // Authentication
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer();

        // Fills the JWT handler's options from Aegis settings; the class acts only on the default
        // bearer scheme name.
        services.AddSingleton<IConfigureOptions<JwtBearerOptions>, ConfigureAegisJwtBearer>();

        // Authorization
        services.AddAuthorization();
        // Added after AddAuthorization, so this last registration is the one resolved as the
        // policy provider, which lets Aegis policy names be built on demand.
        services.AddSingleton<IAuthorizationPolicyProvider, AegisPolicyProvider>();
        // Scoped to match the scoped permission evaluator the permission handler needs; the
        // framework runs every registered IAuthorizationHandler.
        services.AddScoped<IAuthorizationHandler, AegisPermissionHandler>();
        services.AddScoped<IAuthorizationHandler, AegisRoleHandler>();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, AegisAuthorizationResultHandler>();

        // Application layer (MediatR + validation)
        services.AddMediatR(c =>
        {
            c.RegisterServicesFromAssembly(ApplicationAssemblyMarker.Assembly);
            // Open generic, so every MediatR request passes through ValidationBehavior.
            c.AddBehavior(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        });
        services.AddValidatorsFromAssembly(ApplicationAssemblyMarker.Assembly);

        // MVC controllers + exception filter
        services.AddControllers(mvc =>
        {
            mvc.Conventions.Add(new AegisRoutePrefixConvention(opts.RoutePrefix));
            mvc.Filters.Add<AegisExceptionFilter>();
        }).ConfigureApplicationPartManager(p =>
        {
            // Ensure this assembly's controllers are registered even when the host
            // application has not added it as an application part.
            var asm = typeof(AegisServiceCollectionExtensions).Assembly;
            // Compares assembly names, so the part is added only if the host has not already added
            // it.
            if (p.ApplicationParts.All(part => part.Name != asm.GetName().Name))
                p.ApplicationParts.Add(new AssemblyPart(asm));
        });

        // Route discovery service
        services.AddScoped<IRouteDiscoveryService, RouteDiscoveryService>();

        // Background audit queue
        services.AddSingleton<IAuditQueue, ChannelAuditQueue>();

        // Hosted services
        services.AddHostedService<AegisMigrationHostedService>();
        // The host calls StartAsync on hosted services in registration order, so migration starts
        // before seeding, route discovery and audit writing.
        services.AddHostedService<AegisSeederHostedService>();
        services.AddHostedService<RouteDiscoveryHostedService>();
        services.AddHostedService<AuditWriterHostedService>();

        return new AegisBuilder(services, opts);
    }
}

internal sealed class ConfigureAegisJwtBearer : IConfigureNamedOptions<JwtBearerOptions>
{
    private readonly AegisOptions _opts;
    private readonly ISigningKeyProvider _keys;

    public ConfigureAegisJwtBearer(IOptions<AegisOptions> opts, ISigningKeyProvider keys)
    {
        _opts = opts.Value;
        _keys = keys;
    }

    public void Configure(string? name, JwtBearerOptions options)
    {
        // Calls for any other scheme name are ignored, so other JwtBearer schemes keep their own
        // settings.
        if (name != JwtBearerDefaults.AuthenticationScheme) return;
        Configure(options);
    }

    public void Configure(JwtBearerOptions options)
    {
        options.SaveToken = true;
        // Keeps claim names as they appear in the token, so unique_name and role below match raw
        // claims and IsInRole in the role handlers sees the role claim.
        options.MapInboundClaims = false;

        // A ClockSkewSeconds of 30 accepts a token up to 30 seconds past its expiry; validation
        // keys come from the provider each time these options are configured.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = _opts.Jwt.Issuer,
            ValidateAudience = true,
            ValidAudience = _opts.Jwt.Audience,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = _keys.GetValidationKeys(),
            ClockSkew = TimeSpan.FromSeconds(_opts.Jwt.ClockSkewSeconds),
            NameClaimType = "unique_name",
            RoleClaimType = "role"
        };
    }
}
