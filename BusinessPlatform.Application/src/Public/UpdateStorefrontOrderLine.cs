using System;

namespace BusinessPlatform.Application.Public;

/// <summary>Edits one line — quantity and/or rate — identified by its product and variant.</summary>
public sealed record UpdateStorefrontOrderLine(Guid ProductId, Guid? VariantId, decimal Qty, decimal Rate,
    decimal? SecondaryQty = null, decimal? SecondaryRate = null);
