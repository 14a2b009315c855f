/*
 * A two-state flag marking a shift as open or closed.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Branches;
public enum ShiftStatus
{
    Open,
    Closed
}
