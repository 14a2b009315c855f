using System.Reflection;

namespace Aegis.Security.Application;

/// <summary>
/// Marker type used to discover application layer assemblies (e.g. for handler and validator scanning).
/// </summary>
public static class ApplicationAssemblyMarker
{
    /// <summary>
    /// The assembly containing the application layer types.
    /// </summary>
    public static readonly Assembly Assembly = typeof(ApplicationAssemblyMarker).Assembly;
}
