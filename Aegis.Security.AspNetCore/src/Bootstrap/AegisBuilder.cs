using Aegis.Security.Core.Options;
using Microsoft.Extensions.DependencyInjection;

namespace Aegis.Security.AspNetCore.Bootstrap;

/// <summary>
/// Fluent convenience for hosts that want to keep DI registration nested.
/// </summary>
public sealed class AegisBuilder
{
    /// <summary>
    /// Holds the service collection and options so extension methods can chain registrations on one
    /// object.
    /// </summary>
    public AegisBuilder(IServiceCollection services, AegisOptions options)
    {
        Services = services;
        Options = options;
    }

    public IServiceCollection Services { get; }
    public AegisOptions Options { get; }
}
