using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Public;

/// <summary>
/// Mints and reads the Bill Viewer's shareable signed links for a saved sale/purchase. The backend never sends
/// e-mail, so the frontend builds its WhatsApp/SMS handoff text client-side from the URL this issues.
///
/// <b>Stateless by design</b>: the page it links to must stay anonymous, so the token itself carries the bound id and its expiry.
/// Issued/validated through the host's data-protection keys (<see cref="BusinessPlatform.Application.Auth.IPasswordResetTokens"/>'s
/// own stated choice for strictly server-local one-off links).</summary>
public interface IPublicLinkTokens
{
    /// <summary>Mints the Bill Viewer's own link for a saved sale/purchase — used by the bundled "print it and scan it for your records"
    /// receipt QR that points back here (<c>/client-api/public/csrf_token.php</c>). A stateless signed-token model
    /// (the host's data-protection keys), a sale/purchase-scoped route
    /// (<c>/bill/sale/{id}/t/{token}</c> / <c>/purchase/{id}/t/{token}</c>) so a billed and a paid transaction can never share
    /// this token's bound id. Distinct from <c>StorefrontOrders.InvoicePublicTokenAsync</c>'s own fixed marker for a no-real-sale
    /// purchase, which predates this and still resolves anonymously from the unguessable id alone; this one additionally verifies
    /// a present token, since a personal receipt's id is reachable from the on-screen link (not only a bundled QR).</summary>
    string ForInvoice(Guid invoiceId);

    /// <summary>True <b>only</b> for a correctly signed, unexpired invoice token. Any failure — forged, expired, or minted for a
    /// different invoice — is the same plain "link expired / not found" answer upstream, so the endpoint reveals nothing about which.</summary>
    bool TryReadInvoice(string token, out Guid invoiceId);
}
