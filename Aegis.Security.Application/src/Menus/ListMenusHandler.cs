/*
 * Lists every menu as a DTO, attaching the ids of the policies mapped to each menu from a single
 * policy map fetched alongside the menu list.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using MediatR;

namespace Aegis.Security.Application.Menus;

public sealed class ListMenusHandler
    : IRequestHandler<ListMenusQuery, IReadOnlyList<MenuDto>>
{
    private readonly IAegisRepo _repo;

    public ListMenusHandler(IAegisRepo repo) => _repo = repo;

    public async Task<IReadOnlyList<MenuDto>> Handle(
        ListMenusQuery q, CancellationToken ct)
    {
        var menus = await _repo.ListMenusAsync(ct);
        var policyMap = await _repo.GetMenuPoliciesAsync(ct);
        return menus.Select(m =>
        {
            var dto = m.ToDto();
            // Menus absent from the map, or mapped to an empty policy list, keep whatever
            // PolicyIds the DTO conversion produced.
            if (policyMap.TryGetValue(m.Id, out var policies) && policies.Count > 0)
            {
                dto = dto with { PolicyIds = policies.Select(p => p.Id).ToList() };
            }
            return dto;
        }).ToList();
    }
}
