/*
 * Immutable result and preview records for courier import batches; the batch record writes its
 * courier and status enums to JSON as their names through JsonStringEnumConverter, not as numbers.
 */
using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Zapis i podgląd partii importu.
/// </summary>
public sealed record CourierImportBatchDto(
    Guid Id,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Courier,
    string FileName,
    int TotalRows,
    int Accepted,
    int Written,
    int Skipped,
    int DuplicatesInFile,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierImportStatus Status,
    string? Error,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? FinishedAtUtc);

/// <summary>Wynik dopisania jednej partii (bez finalizowania batcha).</summary>
public sealed record CourierChunkResult(int Written, int Rejected);

/// <summary>
/// Carries the same Written and Accepted pair as the FinishCourierImport command.
/// </summary>
public sealed record CourierFinishResult(int Written, int Accepted);

/// <summary>
/// Two deletion counts, one for parcels and one for batches.
/// </summary>
public sealed record WipeCourierDataResult(int ParcelsDeleted, int BatchesDeleted);
