/*
 * Returns the menu tree for the signed-in user by passing the current user's id to the menu
 * builder.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Models;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class GetCurrentMenuHandler
    : IRequestHandler<GetCurrentMenuQuery, MenuTreeDto>
{
    private readonly IMenuBuilder _builder;
    private readonly IAegisUserContext _user;

    public GetCurrentMenuHandler(IMenuBuilder builder, IAegisUserContext user)
    {
        _builder = builder;
        _user = user;
    }

    public Task<MenuTreeDto> Handle(GetCurrentMenuQuery req, CancellationToken ct)
    {
        // A null user id means no one is signed in, so the query fails with an auth exception
        // instead of building a tree.
        if (_user.UserId is not { } uid) throw new AegisAuthException("unauthenticated", "Not signed in.");
        return _builder.BuildForUserAsync(uid, ct);
    }
}
