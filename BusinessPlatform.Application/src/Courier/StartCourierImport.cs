namespace BusinessPlatform.Application.Courier;

/// <summary>Metadata for the report the caller parsed.</summary>
/// <param name="Courier">Stable courier key.</param>
/// <param name="DuplicatesInFile">Consignment IDs repeated in the file.</param>
public sealed record StartCourierImport(
    string Courier,
    string FileName,
    int FileSizeBytes,
    int TotalRows,
    int Skipped,
    int DuplicatesInFile,
    string ReportJson);
