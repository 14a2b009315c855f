/*
 * Immutable, value-equal record for one bill line: product, quantity, rate and an optional
 * percentage.
 */
using System;

namespace BusinessPlatform.Application.Jobs;

public sealed record JobBillLine(Guid ProductId, decimal Qty, decimal Rate, decimal? PercentOfAssessable = null);
