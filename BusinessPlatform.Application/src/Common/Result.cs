/*
 * Carries an operation's outcome as a success flag plus an Error, and Result<T> adds a value. Its
 * implicit conversions let methods return either a bare value or a bare Error.
 */
namespace BusinessPlatform.Application.Common;

public class Result
{
    protected Result(bool ok, Error error)
    {
        IsSuccess = ok;
        Error     = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Error Error { get; }

    public static Result Success() => new(true, Error.None);
    public static Result Failure(Error error) => new(false, error);
    public static Result<T> Success<T>(T value) => new(value, true, Error.None);
    /// <summary>
    /// The value slot holds default!, and Value has no check, so reading it on a failure gives null
    /// or zero without throwing.
    /// </summary>
    public static Result<T> Failure<T>(Error error) => new(default!, false, error);
}

public sealed class Result<T> : Result
{
    private readonly T _value;

    internal Result(T value, bool ok, Error error) : base(ok, error)
        => _value = value;

    public T Value => _value;

    /// <summary>
    /// Lets a method returning Result&lt;T&gt; return an Error directly as a failure.
    /// </summary>
    public static implicit operator Result<T>(Error error) => Failure<T>(error);

    /// <summary>Lets a method returning Result&lt;T&gt; return its value directly as a success.</summary>
    public static implicit operator Result<T>(T value) => Success(value);
}
