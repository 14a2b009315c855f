namespace BusinessPlatform.Application.Common;

/// <summary>
/// The error vocabulary of an operation contract: a typed channel next to the
/// human-readable message, so an adapter can classify a failure without reading
/// its text.
/// </summary>
public enum ErrorKind
{
    /// <summary>No failure.</summary>
    None = 0,

    /// <summary>Bad input — format, range, or unknown reference. HTTP 400.</summary>
    Validation,

    /// <summary>The target does not exist. HTTP 404.</summary>
    NotFound,

    /// <summary>Valid input rejected by current state. HTTP 409.</summary>
    Conflict,

    /// <summary>Authorization refusal raised below the adapter. HTTP 403.</summary>
    Forbidden,

    /// <summary>Optimistic-concurrency loss on a resource row. HTTP 409.</summary>
    Concurrency,

    /// <summary>
    /// The operation is a valid destructive action and needs the caller's explicit
    /// OK before it is re-issued with confirmation. HTTP 409.
    /// </summary>
    NeedsConfirmation,

    /// <summary>A unique value is already taken. HTTP 409.</summary>
    Duplicate,
}
