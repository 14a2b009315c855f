/*
 * Whether an impersonation session may only read or may act fully.
 */
namespace BusinessPlatform.Domain.Enums;
public enum ImpersonationScope { ReadOnly = 0, Full = 1 }
