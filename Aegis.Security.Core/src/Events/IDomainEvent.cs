/*
 * Contract for domain events, which requires only the time the event occurred.
 */
namespace Aegis.Security.Core.Events;

public interface IDomainEvent
{
    DateTimeOffset OccurredAt { get; }
}
