/*
 * Immutable command records: one finishes an import with written and accepted counts, the other
 * aborts it with a reason.
 */
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

public sealed record FinishCourierImport(int Written, int Accepted);

public sealed record AbortCourierImport(string Reason);
