// The small kernel the vehicle use cases are written against: a response envelope, a page of
// results, the command/handler pair and the two exceptions a handler throws.

namespace BusinessPlatform.Shared.Common
{
    /// <summary>A handler's answer: the data, marked successful.</summary>
    public sealed class ResponseModel<T>
    {
        public bool IsSuccess { get; init; }
        public T? Data { get; init; }

        public static ResponseModel<T> Success(T data) => new() { IsSuccess = true, Data = data };
    }
}

namespace BusinessPlatform.Shared.Kernel.Pagination
{
    /// <summary>One page of rows; <see cref="TotalCount"/> counts every row that matched, before paging.</summary>
    public sealed class PaginatedResult<T>
    {
        public IReadOnlyList<T> Items { get; init; } = [];
        public int Page { get; init; }
        public int PageSize { get; init; }
        public int TotalCount { get; init; }
    }
}

namespace BusinessPlatform.Shared.Kernel.Messaging
{
    /// <summary>A request whose handler answers with <typeparamref name="TResponse"/>.</summary>
    public interface ICommand<out TResponse>;

    public interface ICommandHandler<in TCommand, TResponse> where TCommand : ICommand<TResponse>
    {
        ValueTask<TResponse> Handle(TCommand request, CancellationToken cancellationToken);
    }
}

namespace BusinessPlatform.Shared.Kernel.Exceptions
{
    /// <summary>The entity named was not found under the key given.</summary>
    public sealed class NotFoundException(string entity, string key)
        : Exception($"{entity} '{key}' was not found.");

    /// <summary>The request breaks a rule; the message says which.</summary>
    public sealed class BadRequestException(string message) : Exception(message);
}
