using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Application.Branches;

/// <summary>
/// One per-tender aggregate inside a shift's Z report — total amount and
/// invoice count grouped by settlement account. Used to render the
/// "Payment method totals" panel on the shift Z dialog.
/// </summary>
public sealed record ShiftTenderLine(string Account, decimal Amount, int Count);
