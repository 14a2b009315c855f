namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Browse the recorded SMS attempts, filterable and paginated.
/// </summary>
public interface ISmsLogService
{
    /// <summary>
    /// Filtering and paging both travel in the query object.
    /// </summary>
    Task<SmsLogPageDto> ListAsync(SmsLogQuery query, CancellationToken ct);
}
