/*
 * Rounding choice: None, Nearest, Up or Down.
 */
namespace BusinessPlatform.Domain.Enums;

public enum RoundingMode
{
    None,
    Nearest,
    Up,
    Down
}
