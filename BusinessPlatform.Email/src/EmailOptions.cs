using System.Linq;

namespace BusinessPlatform.Email;

public sealed class EmailOptions
{
    public string Host { get; set; }
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string FromEmail { get; set; } = "no-reply@example.com";
    // Display name shown as the sender.
    public string FromName { get; set; } = "Cytanex";
    // Public base URL of the platform, used for links in emails.
    public string AppBaseUrl { get; set; } = "http://localhost:3000";
    // Product name used inside email templates.
    public string ProductName { get; set; } = "Cytanex";

    // Support address shown in emails; falls back to FromEmail.
    public string SupportEmail { get; set; }

    // Shown on the help card. Also used for WhatsApp links when
    // SupportWhatsApp is not set.
    public string SupportPhone { get; set; }

    // National or international format; only the digits are used.
    public string SupportWhatsApp { get; set; }

    public string WhatsAppDigits
    {
        get
        {
            var raw = string.IsNullOrWhiteSpace(SupportWhatsApp) ? SupportPhone : SupportWhatsApp;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            return digits.Length < 8 ? null : digits;
        }
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);
}
