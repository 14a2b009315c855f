using System.Text.Json.Serialization;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// EMI / installment plan carried on a POS cart. A markup is
/// spread over equal monthly instalments.
/// </summary>
public sealed record EmiPlanDto(int Months, decimal MarkupPercent);
