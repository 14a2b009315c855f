/*
 * Contract for fetching one party's overview up to a given date.
 */
namespace BusinessPlatform.Application.Reports;

public interface IPartyOverviewService
{
    /// <summary>
    /// The caller passes canSeeCost as a flag; from may be null but to is required.
    /// </summary>
    Task<PartyOverview> GetAsync(Guid partyId, DateOnly? from, DateOnly to, bool canSeeCost, CancellationToken ct);
}
