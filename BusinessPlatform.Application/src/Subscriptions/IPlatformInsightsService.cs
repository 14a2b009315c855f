using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Platform-admin reads that answer questions across the whole fleet — what the revenue
/// charts cannot say: who earned what, and who actually uses the product once they are in. Every
/// number comes from a table the platform already owns; nothing here reaches into a tenant's data.</summary>
public interface IPlatformInsightsService
{
    /// <summary>What earned the money — subscriptions, licences, or both — plus who paid most and how
    /// much of what came in was lost. Every figure is income to Business Eye; what a tenant collects
    /// from its own customers is absent from both sides.</summary>
    Task<PlatformIncomeReportDto> GetIncomeAsync(int months, CancellationToken ct);

    /// <summary>The number of businesses on the platform, broken down by how they sit right now.</summary>
    Task<PlatformBusinessSummaryDto> GetBusinessSummaryAsync(CancellationToken ct);

    /// <summary>One page of the businesses across the whole fleet, with who owns them and how they
    /// are set up, so a platform admin can see who is on what and step into the day-to-day.
    /// Live counts per page — paginate.</summary>
    Task<PagedResult<PlatformBusinessRowDto>> ListBusinessesAsync(
        PlatformBusinessFilter filter, PageRequest page, CancellationToken ct);

    /// <summary>One account's businesses, subscription, permissions, settings and staff — live, one join chain only.</summary>
    Task<PlatformAccountDetailDto> GetAccountAsync(Guid userId, CancellationToken ct);

    /// <summary>How accounts and businesses are growing — when the fleet first onboarded,
    /// and the daily pattern of each day's sign-up window.</summary>
    Task<PlatformGrowthDto> GetGrowthAsync(CancellationToken ct);

    /// <summary>Of the accounts whose subscription began in each period, how many have since
    /// stopped — where the turnover is happening.</summary>
    Task<PlatformRetentionDto> GetRetentionAsync(int months, CancellationToken ct);
}
