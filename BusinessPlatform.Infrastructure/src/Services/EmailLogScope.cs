/*
 * Attaches a log tag (source, optional purpose, optional business id) to the current async flow.
 * Begin replaces the tag, and disposing the returned handle puts back the outer tag, so nested
 * scopes unwind correctly.
 */
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Infrastructure.Services;

public static class EmailLogScope
{
    internal sealed record Tag(EmailLogSource Source, string? Purpose, Guid? BusinessId);

    private static readonly AsyncLocal<Tag?> Current = new();

    internal static Tag? Value => Current.Value;

    public static IDisposable Begin(EmailLogSource source, string? purpose = null, Guid? businessId = null)
    {
        var previous = Current.Value;
        Current.Value = new Tag(source, purpose, businessId);
        return new Restore(previous);
    }

    /// <summary>
    /// Holds the tag that was in force when Begin was called.
    /// </summary>
    private sealed class Restore(Tag? outer) : IDisposable
    {
        public void Dispose() => Current.Value = outer;
    }
}
