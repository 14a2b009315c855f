using System.Threading;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Names the real person behind work that runs on somebody's behalf, for example work
/// started by a background process that carries out a person's decision. While a scope
/// opened with <see cref="Begin"/> is in force on the current async flow,
/// <see cref="Requester"/> returns that person.
/// </summary>
public static class OnBehalfOf
{
    /// <summary>
    /// The person the running work speaks for, or <c>null</c> if none has been named.
    /// </summary>
    internal static Guid? Requester => Current.Value;

    /// <summary>
    /// Treat <paramref name="requesterUserId"/> as the creator of anything written inside
    /// the returned scope, until it is disposed and the previous attribution is restored.
    ///
    /// Empty is accepted but ignored: a lookup that found nothing must not overwrite an
    /// existing attribution with a blank.
    /// </summary>
    public static IDisposable Begin(Guid requesterUserId)
    {
        var previous = Current.Value;
        // An empty id keeps the previous requester in force, yet the returned scope still restores
        // that same value on disposal, so nesting stays balanced.
        Current.Value = requesterUserId == Guid.Empty ? previous : requesterUserId;
        return new Reset(previous);
    }

    /// <summary>
    /// AsyncLocal keeps the requester per async flow, so concurrent jobs never see each other's
    /// attribution and awaited continuations keep it.
    /// </summary>
    static readonly AsyncLocal<Guid?> Current = new();

    private sealed class Reset(Guid? previous) : IDisposable
    {
        /// <summary>
        /// Disposing restores the value captured at Begin, so scopes must be disposed in reverse
        /// order of opening.
        /// </summary>
        public void Dispose() => Current.Value = previous;
    }
}
