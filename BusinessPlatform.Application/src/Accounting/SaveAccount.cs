/*
 * Account save input; parent defaults to null and active to true.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Accounting;

public sealed record SaveAccount(string Code, string Name, AccountType Type, Guid? ParentId = null, bool IsActive = true);
