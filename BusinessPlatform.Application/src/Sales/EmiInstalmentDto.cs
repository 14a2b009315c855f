namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One scheduled EMI instalment, returned by the preview endpoint
/// so the admin sale form can show the due dates + amounts before saving.
/// </summary>
public sealed record EmiInstalmentDto(
    int SeqNo,
    DateOnly DueDate,
    decimal Amount,
    decimal Paid,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    EmiInstalmentStatus Status);
