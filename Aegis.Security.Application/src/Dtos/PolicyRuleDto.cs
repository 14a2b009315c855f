/*
 * Record for one policy rule, with an optional ExpectedValue and an integer Order.
 */
using System;

namespace Aegis.Security.Application.Dtos
{
    public sealed record PolicyRuleDto(
        Guid Id,
        string RuleType,
        string Operator,
        string Attribute,
        string? ExpectedValue,
        int Order);
}
