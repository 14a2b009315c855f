/*
 * Dispatches any event type that is constrained to IDomainEvent, with optional cancellation.
 */
using Aegis.Security.Core.Events;

namespace Aegis.Security.Core.Abstractions;

public interface IDomainEventDispatcher
{
    Task DispatchAsync<TEvent>(TEvent ev, CancellationToken ct = default) where TEvent : IDomainEvent;
}
