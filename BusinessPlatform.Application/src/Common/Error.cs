/*
 * Describes a failure as a kind, a message and an optional data map, with one static factory per
 * kind. Unreachable builds a Conflict tagged with an "unreachable" data flag, which IsUnreachable
 * reads back, so callers can tell it apart from other conflicts without a separate kind.
 */
using System.Diagnostics.CodeAnalysis;

namespace BusinessPlatform.Application.Common;

public readonly record struct Error(
    ErrorKind Kind,
    string Message,
    IReadOnlyDictionary<string, object>? Data = null)
{
    /// <summary>
    /// The success marker: ErrorKind.None with an empty message. Result attaches it to every
    /// success.
    /// </summary>
    public static readonly Error None = new(ErrorKind.None, string.Empty);

    public static Error Validation(string message)
        => new(ErrorKind.Validation, message);

    public static Error NotFound(string message)
        => new(ErrorKind.NotFound, message);

    public static Error Conflict(
        string message,
        IReadOnlyDictionary<string, object>? data = null)
        => new(ErrorKind.Conflict, message, data);

    public static Error Forbidden(
        string message,
        IReadOnlyDictionary<string, object>? data = null)
        => new(ErrorKind.Forbidden, message, data);

    public static Error Concurrency(string message)
        => new(ErrorKind.Concurrency, message);

    public static Error NeedsConfirmation(
        string message,
        IReadOnlyDictionary<string, object>? data = null)
        => new(ErrorKind.NeedsConfirmation, message, data);

    // "ল্যান্ড লাইন নম্বরে SMS/IVR যায় না". A subkind of Conflict, never a
    // general validation error. The data flag is a Conflict discriminator only.
    public static Error Unreachable(string message)
        => new(ErrorKind.Conflict, message,
            new Dictionary<string, object> { ["unreachable"] = true });

    /// <summary>
    /// True only when Kind is Conflict and Data maps "unreachable" to a boxed true. A Conflict with
    /// no data, with other keys, or with the flag stored as a non-bool reads false.
    /// </summary>
    public bool IsUnreachable =>
        Kind == ErrorKind.Conflict
        && Data is not null
        && Data.TryGetValue("unreachable", out var value)
        && value is bool b
        && b;
}
