using BusinessPlatform.Application.Public;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Builds the invoice link for e-mail tools running in this same ASP.NET
/// process.</summary>
public sealed class LocalInvoiceLinkSource(IPublicLinkTokens tokens) : IInvoiceLinkSource
{
    /// <summary>
    /// No lookup or I/O is needed, so the token is returned as a completed task.
    /// </summary>
    public Task<string?> TokenForAsync(Guid invoiceId, CancellationToken ct) =>
        Task.FromResult<string?>(tokens.ForInvoice(invoiceId));
}
