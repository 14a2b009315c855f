/*
 * Cache backend choice, and an unset value is Memory because it equals 0.
 */
namespace Aegis.Security.Core.Enums;

public enum CacheProvider
{
    Memory,
    Redis
}
