/*
 * Describes a counter to save under a branch, identified by name and code.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Application.Branches;

/// <summary>
/// Cash account and warehouse default to null, while RequireShift and IsActive default to true when
/// omitted.
/// </summary>
public sealed record SaveCounter(
    Guid BranchId, string Name, string Code,
    Guid? CashAccountId = null, Guid? WarehouseId = null,
    bool RequireShift = true, bool IsActive = true);
