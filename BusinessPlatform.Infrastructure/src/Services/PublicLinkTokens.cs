using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Public;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class PublicLinkTokens : IPublicLinkTokens
{
    // 96 bits is plenty against guessing and keeps the whole token small enough to live comfortably in a chat message
    private const int MacBytes = 12;

    private readonly byte[] _key;

    public PublicLinkTokens(IConfiguration config)
    {
        // A signing key of its own, so that burning it cuts these links off without taking sign-in with it. The
        // fallback derives a key from the secret sessions are signed with, so an existing environment doesn't have to be
        // reconfigured before public invoices work.
        var own = config["PublicLinks:Secret"];
        if (string.IsNullOrWhiteSpace(own))
        {
            var session = config["Aegis:Jwt:SymmetricKey"]
                ?? throw new InvalidOperationException("Public links need PublicLinks:Secret or Aegis:Jwt:SymmetricKey to be configured.");
            // The label keeps the derived key distinct from the session secret itself, so a token
            // signature is never a session-key value.
            _key = HMACSHA256.HashData(Encoding.UTF8.GetBytes(session), Encoding.UTF8.GetBytes("cytanex:public-links:v1"));
        }
        else
        {
            // Hashing gives a 32-byte key whatever the length of the configured secret.
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(own));
        }
    }

    public string ForInvoice(Guid invoiceId) => Encode('i', invoiceId);
    public bool TryReadInvoice(string token, out Guid invoiceId) => TryDecode('i', token, out invoiceId);

    private string Encode(char kind, Guid id)
    {
        // The 16 id bytes plus a 12-byte MAC make 28 bytes, which become 38 base64 characters once
        // the padding is dropped.
        Span<byte> payload = stackalloc byte[16 + MacBytes];
        id.TryWriteBytes(payload[..16]);
        Mac(kind, payload[..16]).AsSpan(0, MacBytes).CopyTo(payload[16..]);

        // Shortest safe form: no padding to leave on the URL, and the two base64 characters that mean the wrong thing in
        // a query string are swapped out
        return Convert.ToBase64String(payload)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private bool TryDecode(char kind, string token, out Guid id)
    {
        id = Guid.Empty;

        // Caps the length for any caller that might hand it something oversized
        if (string.IsNullOrEmpty(token) || token.Length > 64)
        {
            return false;
        }

        var padded = token.Replace('-', '+').Replace('_', '/');
        // This restores the padding the encoder removed. A length of 38 gets two '=' to reach 40,
        // and a multiple of 4 gets none.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');

        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return false;
        }

        // The length must match exactly, so a truncated MAC or trailing bytes never reach the
        // comparison.
        if (payload.Length != 16 + MacBytes)
        {
            return false;
        }

        // Constant-time, so that a brute-forcer learns nothing from how long the comparison took
        if (!CryptographicOperations.FixedTimeEquals(Mac(kind, payload.AsSpan(0, 16)).AsSpan(0, MacBytes), payload.AsSpan(16)))
        {
            return false;
        }

        // This reads the id bytes in the same layout TryWriteBytes wrote them, so the id
        // round-trips unchanged.
        id = new Guid(payload.AsSpan(0, 16));
        return true;
    }

    // A leading tag per resource, so that a signature minted for an invoice can never be used to read something else
    private byte[] Mac(char kind, ReadOnlySpan<byte> id)
    {
        Span<byte> message = stackalloc byte[17];
        message[0] = (byte)kind;
        id.CopyTo(message[1..]);
        return HMACSHA256.HashData(_key, message);
    }
}
