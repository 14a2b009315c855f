namespace BusinessPlatform.Application.Inventory;

using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

/// <summary>One line of a production run.</summary>
public sealed record ProductionLineInput(Guid ProductId, Guid? VariantId, decimal QtyBase, Guid? LotId = null, string? BatchNo = null);

/// <summary>One optional named cost (বাইন্ডিং ১৫০, কালি ৮০).</summary>
public sealed record ProductionCostInput(string Label, decimal Amount);
