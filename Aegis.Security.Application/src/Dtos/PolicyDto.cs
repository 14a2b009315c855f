/*
 * Positional record with value equality that holds a policy's naming, effect, combinator, priority
 * and status flags, plus a read-only list of its rules.
 */
using System;
using System.Collections.Generic;

namespace Aegis.Security.Application.Dtos
{
    public sealed record PolicyDto(
        Guid Id,
        string Name,
        string DisplayName,
        string? Description,
        string Effect,
        string Combinator,
        int Priority,
        bool IsActive,
        bool IsSystem,
        IReadOnlyList<PolicyRuleDto> Rules);
}
