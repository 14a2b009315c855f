/*
 * Pages through audit log rows by passing the query's skip and take straight to the repository,
 * then mapping each returned row to a DTO.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Core.Abstractions;
using MediatR;

#pragma warning disable IDE0130
namespace Aegis.Security.Application.Audit;
#pragma warning restore IDE0130

/// <summary>
/// The defaults return the first 100 rows; neither value is range-checked here.
/// </summary>
public sealed record ListAuditQuery(int Skip = 0, int Take = 100) : IRequest<IReadOnlyList<AuditLogDto>>;

public sealed class ListAuditHandler : IRequestHandler<ListAuditQuery, IReadOnlyList<AuditLogDto>>
{
    private readonly IAegisRepo _repo;
    public ListAuditHandler(IAegisRepo repo) => _repo = repo;
    public async Task<IReadOnlyList<AuditLogDto>> Handle(ListAuditQuery q, CancellationToken ct)
    {
        var rows = await _repo.ListAuditAsync(q.Skip, q.Take, ct);
        return rows.Select(a => Mapping.ToDto(a)).ToList();
    }
}
