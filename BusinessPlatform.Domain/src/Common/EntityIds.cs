using System.Threading;

namespace BusinessPlatform.Domain.Common;

/// <summary>
/// Where <see cref="EntityBase"/> gets a fresh id when nothing sets one: the ambient
/// <see cref="IEntityIdScope"/> when one is installed, otherwise a newly generated ordered id.
/// </summary>
public static partial class EntityIds
{
    private static long _lastStamp;

    /// <summary>
    /// AsyncLocal keeps the scope per async flow, so parallel tests each see their own scope and it
    /// follows awaits.
    /// </summary>
    private static readonly AsyncLocal<IEntityIdScope?> Scope = new();

    /// <summary>The scope new entities' ids come from — null means the default generator.</summary>
    public static IEntityIdScope? Current => Scope.Value;

    /// <summary>Run <paramref name="scope"/> as the ambient id generator until disposed — nests, like the session.</summary>
    public static IDisposable Begin(IEntityIdScope scope)
    {
        // The previous scope is captured so disposing restores it; nested scopes must be disposed
        // innermost first.
        var previous = Scope.Value;
        Scope.Value = scope;
        return new Restore(previous);
    }

    public static Guid Next(Type type) => Next(type, out _);

    /// <summary>
    /// <paramref name="fromScope"/> tells the caller (<see cref="EntityBase"/>) whether the id
    /// came from a scope — only such ids are ever released back.
    /// </summary>
    internal static Guid Next(Type type, out bool fromScope)
    {
        var scope = Scope.Value;
        // fromScope reports whether a scope was installed, even when that scope itself fell back
        // to a fresh id.
        fromScope = scope != null;
        return scope?.Next(type) ?? NewOrdered();
    }

    /// <summary>A version-7 id whose millisecond stamp never repeats or goes back within this
    /// process, so ids made one after another also sort one after another.</summary>
    internal static Guid NewOrdered()
    {
        long last, stamp;
        do
        {
            last = Interlocked.Read(ref _lastStamp);
            stamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), last + 1);
        }
        while (Interlocked.CompareExchange(ref _lastStamp, stamp, last) != last);
        return Guid.CreateVersion7(DateTimeOffset.FromUnixTimeMilliseconds(stamp));
    }

    /// <summary>
    /// With no scope installed a release does nothing.
    /// </summary>
    internal static void Release(Type type, Guid id) => Scope.Value?.Release(type, id);

    private sealed class Restore(IEntityIdScope? previous) : IDisposable
    {
        public void Dispose()
        {
            // Restores the scope that was active at Begin, not null, which is what makes nesting
            // work.
            Scope.Value = previous;
        }
    }
}
