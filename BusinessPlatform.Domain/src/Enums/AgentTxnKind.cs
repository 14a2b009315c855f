/*
 * Kinds of agent transaction, including float movements in and out.
 */
namespace BusinessPlatform.Domain.Enums;

public enum AgentTxnKind
{
    CashIn, CashOut, Recharge, BillPay, SendMoney, Commission,
    FloatIn, FloatOut
}
