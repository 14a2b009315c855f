/*
 * Contract for a party document carrying an advance: amount, paying payment, settled part with its
 * payment or waiver, and the read-only remainder.
 */
namespace BusinessPlatform.Domain.Common;
public interface IHoldsAdvance
{
    Guid Id { get; }
    string Number { get; }
    Guid PartyId { get; }
    decimal Advance { get; set; }
    Guid? AdvancePaymentId { get; set; }
    decimal AdvanceSettled { get; set; }
    Guid? AdvanceSettledPaymentId { get; set; }
    Guid? AdvanceSettledWaiverId { get; set; }
    decimal AdvanceRemaining { get; }
}
