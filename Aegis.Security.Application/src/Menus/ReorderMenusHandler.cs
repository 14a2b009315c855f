/*
 * Applies new order and parent values to each listed menu, saves once for the whole batch, then
 * dispatches one menu-changed event with a null id, covering the batch rather than a single menu.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class ReorderMenusHandler : IRequestHandler<ReorderMenusCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public ReorderMenusHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<Unit> Handle(ReorderMenusCommand cmd, CancellationToken ct)
    {
        foreach (var item in cmd.Items)
        {
            var m = await _repo.GetMenuAsync(item.Id, ct);
            // Ids with no matching menu are skipped without error.
            if (m is null) continue;
            m.Order = item.Order;
            m.ParentId = item.ParentId;
            await _repo.UpdateMenuAsync(m, ct);
        }
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(null), ct);
        return Unit.Value;
    }
}
