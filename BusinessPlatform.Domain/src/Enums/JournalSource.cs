/*
 * Origin of a journal entry; JournalEntry defaults this to Auto.
 */
namespace BusinessPlatform.Domain.Enums;

public enum JournalSource
{
    Auto,
    Manual,
    Opening,
    System
}
