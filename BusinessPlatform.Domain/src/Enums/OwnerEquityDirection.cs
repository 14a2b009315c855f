/*
 * Direction of an owner equity movement: in or out.
 */
namespace BusinessPlatform.Domain.Enums;

public enum OwnerEquityDirection
{
    In,
    Out
}
