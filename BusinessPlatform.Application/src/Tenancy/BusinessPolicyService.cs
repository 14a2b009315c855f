/*
 * Declares two records for a business policy: a read shape that carries the policy's id and
 * effect, and a save shape that carries neither of them.
 */
namespace BusinessPlatform.Application.Tenancy;

using BusinessPlatform.Application.Common;

/// <summary>One time/IP restriction.</summary>
public sealed record BusinessPolicyDto(Guid Id, string Title, string? Description, string Effect, IReadOnlyList<string> TargetModules, string? TimeWindow, string? DaysOfWeek, string? IpCidrs, bool DenyOutsideIps, bool IsActive);

/// <summary>
/// Keeps the read shape's other fields in the same order, but Title may be null here.
/// </summary>
public sealed record UpsertBusinessPolicyInput(string? Title, string? Description, IReadOnlyList<string> TargetModules, string? TimeWindow, string? DaysOfWeek, string? IpCidrs, bool DenyOutsideIps, bool IsActive);
