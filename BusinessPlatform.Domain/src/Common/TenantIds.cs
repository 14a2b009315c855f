/*
 * Fixed, named tenant id constants; Platform is a hard-coded static value.
 */
namespace BusinessPlatform.Domain.Common;

public static class TenantIds
{
    public static readonly Guid Platform = new("00000000-0000-0000-0000-000000000001");
}
