/*
 * Whether a commission stands as accrued or has been reversed.
 */
namespace BusinessPlatform.Domain.Enums
{
   public enum CommissionStatus
    {
        Accrued,
        Reversed
    }
}
