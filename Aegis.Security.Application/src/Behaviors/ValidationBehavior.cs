/*
 * A MediatR pipeline step that runs every registered validator for a request before its handler
 * and throws one exception holding all failures.
 */
using FluentValidation;
using MediatR;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Behaviors;

public sealed class ValidationBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators) => _validators = validators;

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken ct)
    {
        if (!_validators.Any()) return await next();

        var context = new ValidationContext<TRequest>(request);
        // All validators run concurrently on one shared context, and their errors are flattened
        // into a single list.
        var failures = (await Task.WhenAll(_validators.Select(v => v.ValidateAsync(context, ct))))
            .SelectMany(r => r.Errors)
            .Where(f => f is not null)
            .ToList();

        if (failures.Count == 0) return await next();

        // Grouping first keeps ToDictionary from throwing on duplicate keys, so two NewPassword
        // failures become one entry with both messages.
        var errors = failures
            .GroupBy(f => f.PropertyName)
            .ToDictionary(g => g.Key, g => g.Select(f => f.ErrorMessage).ToArray());

        throw new AegisValidationException(errors);
    }
}
