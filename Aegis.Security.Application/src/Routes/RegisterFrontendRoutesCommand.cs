/*
 * MediatR command carrying frontend route entries to register; it returns nothing.
 */
using MediatR;

namespace Aegis.Security.Application.Routes;

public sealed record RegisterFrontendRoutesCommand(IReadOnlyList<FrontendRouteEntry> Routes) : IRequest<Unit>;
