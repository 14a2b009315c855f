/*
 * Lists hardware claim states, numbered 0 through 5 in declaration order.
 */
namespace BusinessPlatform.Domain.Hardware;

public enum HardwareClaimStatus
{
    Open = 0, InRepair = 1, Repaired = 2, Replaced = 3, Rejected = 4, Closed = 5
}
