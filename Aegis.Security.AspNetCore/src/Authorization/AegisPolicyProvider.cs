/*
 * Builds policies on demand from names with the Aegis permission or role prefix, each requiring an
 * authenticated user plus the matching requirement. Every other name, and the default and fallback
 * policies, go to a framework default provider built from the same options.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Aegis.Security.AspNetCore.Authorization;

public sealed class AegisPolicyProvider : IAuthorizationPolicyProvider
{
    private readonly DefaultAuthorizationPolicyProvider _fallback;

    public AegisPolicyProvider(IOptions<AuthorizationOptions> options)
    {
        _fallback = new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => _fallback.GetDefaultPolicyAsync();
    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => _fallback.GetFallbackPolicyAsync();

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        if (policyName.StartsWith(AegisPermissionAttribute.PolicyPrefix, StringComparison.Ordinal))
        {
            var rest = policyName[AegisPermissionAttribute.PolicyPrefix.Length..];
            // Splits on the first colon only: "all:orders.read, orders.write" gives mode all and
            // codes orders.read and orders.write, while "orders.read" with no colon gives mode
            // any.
            var parts = rest.Split(':', 2);
            var mode = parts.Length == 2 ? parts[0] : "any";
            var perms = (parts.Length == 2 ? parts[1] : parts[0])
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var policy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .AddRequirements(new AegisPermissionRequirement(perms, mode))
                .Build();
            return Task.FromResult<AuthorizationPolicy?>(policy);
        }

        if (policyName.StartsWith(AegisRoleAttribute.PolicyPrefix, StringComparison.Ordinal))
        {
            var rest = policyName[AegisRoleAttribute.PolicyPrefix.Length..];
            // Same parsing as the permission branch; AegisRoleRequirement normalizes the mode
            // afterwards.
            var parts = rest.Split(':', 2);
            var mode = parts.Length == 2 ? parts[0] : "any";
            var roles = (parts.Length == 2 ? parts[1] : parts[0])
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var policy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .AddRequirements(new AegisRoleRequirement(roles, mode))
                .Build();
            return Task.FromResult<AuthorizationPolicy?>(policy);
        }

        return _fallback.GetPolicyAsync(policyName);
    }
}
