/*
 * Declares the payments contract in three groups: cheques and their clearing or bouncing,
 * financial accounts with balance adjustments and transfers, and payments with their open
 * documents, rounding settlement, cancellation and correction. The list, due, summary and
 * open-document reads return their data directly; every other call returns a Result.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

public interface IPaymentService
{
    Task<PagedResult<ChequeDto>> ListChequesAsync(PageRequest page, Guid? partyId, CancellationToken ct);
    Task<ChequeDueDto> ChequesDueAsync(CancellationToken ct);
    Task<Result<PaymentDto>> ClearChequeAsync(Guid id, ClearCheque input, CancellationToken ct);
    Task<Result<PaymentDto>> BounceChequeAsync(Guid id, BounceCheque input, CancellationToken ct);
    Task<Result<PaymentDto>> UndoBounceChargeAsync(Guid id, CancellationToken ct);

    Task<IReadOnlyList<FinancialAccountDto>> ListAccountsAsync(CancellationToken ct);
    Task<Result<FinancialAccountDto>> CreateAccountAsync(SaveFinancialAccount input, CancellationToken ct);
    Task<Result<FinancialAccountDto>> UpdateAccountAsync(Guid id, SaveFinancialAccount input, CancellationToken ct);
    Task<Result> DeleteAccountAsync(Guid id, CancellationToken ct);
    Task<Result<FinancialAccountDto>> AdjustBalanceAsync(AdjustBalanceInput input, CancellationToken ct);
    /// <summary>
    /// Answers with a bare Guid inside Result rather than an account DTO, and the amount carries no
    /// sign of its own: isIn gives the direction.
    /// </summary>
    Task<Result<Guid>> StageCountAdjustmentAsync(Guid accountId, decimal amount, bool isIn, DateOnly date, string note, CancellationToken ct);
    Task<Result> TransferAsync(TransferMoneyInput input, CancellationToken ct);

    Task<PagedResult<PaymentDto>> ListAsync(PageRequest page, PaymentDirection? direction, CancellationToken ct);
    Task<Result<PaymentDetailDto>> GetAsync(Guid id, CancellationToken ct);
    Task<PaymentSummaryDto> SummaryAsync(CancellationToken ct);
    /// <summary>
    /// Needs both a party and a direction, so the open documents returned belong to that pair only.
    /// </summary>
    Task<IReadOnlyList<OpenDocumentDto>> OpenDocumentsAsync(Guid partyId, PaymentDirection direction, CancellationToken ct);
    Task<Result<PaymentDto>> CreateAsync(CreatePayment input, CancellationToken ct);
    Task<Result<PurchaseSettledDto>> SettleForeignRoundingAsync(SettleForeignRounding input, CancellationToken ct);
    /// <summary>
    /// Cancellation takes the Sales CancelDocument input rather than a finance-specific type.
    /// </summary>
    Task<Result> CancelAsync(Guid id, Sales.CancelDocument input, CancellationToken ct);
    Task<Result<PaymentDto>> CorrectAsync(Guid id, CorrectPayment input, CancellationToken ct);
    /// <summary>
    /// Separate from CorrectAsync: it takes a CorrectMoneyMovement input instead of a
    /// CorrectPayment one.
    /// </summary>
    Task<Result<PaymentDto>> CorrectMoneyAsync(Guid id, CorrectMoneyMovement input, CancellationToken ct);
}
