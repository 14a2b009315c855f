/*
 * Where a shortfall was recorded: desktop, offline or correction.
 */
namespace BusinessPlatform.Domain.Enums;

public enum ShortfallSource
{
    Desktop,
    Offline,
    Correction
}
