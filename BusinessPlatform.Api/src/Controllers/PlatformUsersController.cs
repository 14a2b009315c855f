using System;
using System.Collections.Generic;

namespace BusinessPlatform.Api.Controllers
{
    // ─── DTOs ────────────────────────────────────────────────────────────────

    /// <summary>A serialisable row for one platform user.</summary>
    public sealed record PlatformUserRowDto(
        Guid                    Id,
        string                  UserName,
        string?                 Email,
        string?                 DisplayName,
        bool                    EmailConfirmed,
        bool                    TwoFactorEnabled,
        DateTimeOffset          CreatedAt,
        DateTimeOffset?         LastLoginAt,
        string                  Status,
        IReadOnlyList<string>   Roles,
        IReadOnlyList<string>   Permissions,
        string?                 PhoneNumber,
        IReadOnlyList<string>   Businesses,
        bool                    Verified
    );

    /// <summary>Per-group user counts.</summary>
    public sealed record PlatformUserCountsDto(
        int Operator,
        int Owner,
        int Affiliate,
        int Staff
    );

    /// <summary>Paginated response.</summary>
    public sealed record PlatformUsersPageDto(
        IReadOnlyList<PlatformUserRowDto>  Items,
        int                                Total,
        int                                Page,
        int                                PageSize,
        PlatformUserCountsDto              Counts
    );
}
