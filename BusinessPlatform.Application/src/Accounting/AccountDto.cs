/*
 * Carries one account's code, name, ledger type, normal balance, optional parent, control type and
 * status flags as an immutable positional record.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Accounting;

public sealed record AccountDto(
    Guid Id,
    string Code,
    string Name,
    AccountType Type,
    NormalBalance NormalBalance,
    Guid? ParentId,
    bool IsControl,
    ControlAccountType ControlType,
    bool IsSystem,
    bool IsActive)
{
}
