using Aegis.Security.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;

namespace Aegis.Security.AspNetCore.Routing;

/// <summary>
/// Adds <c>[AegisPermission]</c> authorisation metadata to minimal-API endpoints
/// without requiring a decorator attribute on the endpoint's lambda.
/// </summary>
public static class RequireAegisPermissionExtensions
{
    /// <summary>
    /// The mode is passed through unchecked, so any string other than the "any" default reaches the
    /// attribute as given.
    /// </summary>
    public static TBuilder RequireAegisPermission<TBuilder>(this TBuilder builder,
        string permission, string mode = "any")
        where TBuilder : IEndpointConventionBuilder
    {
        // The convention runs when the endpoint is built, so the attribute becomes endpoint
        // metadata and route discovery picks it up just as it does a controller attribute.
        builder.Add(b => b.Metadata.Add(new AegisPermissionAttribute(permission, mode)));
        return builder;
    }
}
