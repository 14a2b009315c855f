/*
 * Day-level attendance outcomes, including leave, half day and holiday.
 */
namespace BusinessPlatform.Domain.Enums
{
   public enum AttendanceStatus
    {
        Present,
        Absent,
        Leave,
        HalfDay,
        Holiday
    }
}
