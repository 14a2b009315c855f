/*
 * Declares two MediatR request records for menus: one yields a flat list of menu DTOs, the other a
 * menu tree.
 */
using MediatR;
using Aegis.Security.Application.Common;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Models;

namespace Aegis.Security.Application.Menus;

public sealed record ListMenusQuery() : IRequest<IReadOnlyList<Dtos.MenuDto>>;
public sealed record GetCurrentMenuQuery() : IRequest<MenuTreeDto>;
