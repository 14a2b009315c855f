namespace BusinessPlatform.Domain.Support;

// Severity of a logged error. Warning < Error < Critical.
public enum ErrorLevel
{
    /// <summary>
    /// Numbering starts at 1, so numeric order follows severity and 0 is not a level.
    /// </summary>
    Warning = 1,
    Error = 2,
    Critical = 3
}
