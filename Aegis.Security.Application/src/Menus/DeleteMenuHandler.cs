/*
 * Deletes a menu by id after confirming it exists, saves, and dispatches a menu-changed event
 * carrying the deleted menu's id.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Events;
using Aegis.Security.Core.Exceptions;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class DeleteMenuHandler : IRequestHandler<DeleteMenuCommand, Unit>
{
    private readonly IAegisRepo _repo;
    private readonly IDomainEventDispatcher _events;

    public DeleteMenuHandler(IAegisRepo repo, IDomainEventDispatcher events)
    { _repo = repo; _events = events; }

    public async Task<Unit> Handle(DeleteMenuCommand cmd, CancellationToken ct)
    {
        // This lookup only serves to throw not-found for an unknown id; the deletion itself goes
        // by cmd.Id.
        var menu = await _repo.GetMenuAsync(cmd.Id, ct)
            ?? throw new AegisNotFoundException("Menu", cmd.Id);

        await _repo.DeleteMenuAsync(cmd.Id, ct);
        await _repo.SaveAsync(ct);
        await _events.DispatchAsync(new Aegis.Security.Core.Events.MenuChangedEvent(menu.Id), ct);
        return Unit.Value;
    }
}
