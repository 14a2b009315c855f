/*
 * Defines exceptions that each carry a short machine-readable Code string next to the message.
 * Each sealed subclass fixes its own code: auth_error, forbidden, not_found, conflict or
 * validation_error. AegisAuthException also takes a code chosen by the caller, and the validation
 * exception adds a dictionary of messages per field.
 */
namespace Aegis.Security.Core.Exceptions;

public class AegisException : Exception
{
    public string Code { get; }
    public AegisException(string code, string message) : base(message) => Code = code;
    public AegisException(string code, string message, Exception inner) : base(message, inner) => Code = code;
}

public sealed class AegisAuthException : AegisException
{
    public AegisAuthException(string message) : base("auth_error", message) { }
    public AegisAuthException(string code, string message) : base(code, message) { }
}

public sealed class AegisAuthorizationException : AegisException
{
    public AegisAuthorizationException(string message) : base("forbidden", message) { }
}

public sealed class AegisNotFoundException : AegisException
{
    /// <summary>
    /// The key is put into the message by string interpolation, so its ToString text appears in the
    /// message, and a null key gives empty quotes.
    /// </summary>
    public AegisNotFoundException(string entity, object key)
        : base("not_found", $"{entity} with key '{key}' was not found.") { }
}

public sealed class AegisConflictException : AegisException
{
    public AegisConflictException(string message) : base("conflict", message) { }
}

public sealed class AegisValidationException : AegisException
{
    public IReadOnlyDictionary<string, string[]> Errors { get; }
    public AegisValidationException(IReadOnlyDictionary<string, string[]> errors)
        : base("validation_error", "One or more validation errors occurred.") => Errors = errors;
}
