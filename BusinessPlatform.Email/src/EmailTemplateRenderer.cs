/*
 * Renders a templated email into a plain-text subject and a full HTML body. Render picks the
 * subject and content templates by language and builds built-in tokens from EmailOptions. It
 * merges the caller's tokens over them, keeping an HTML-encoded copy for the body. Substitute
 * fills the subject, then the content, then wraps the content in _outerFrame. HelpCard and Button
 * build the support card markup that goes in as a ready-made "_html" token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Email;

public sealed partial class EmailTemplateRenderer : IEmailTemplateRenderer
{
    /// <summary>
    /// Placeholders here are filled in the last pass from the HTML token set, with {{content}}
    /// holding the already rendered inner template.
    /// </summary>
    private static readonly string _outerFrame = @"<!doctype html>
<html lang=""{{lang}}"">
<head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""></head>
<body style=""margin:0;padding:0;background:#FBF8F1;font-family:'Segoe UI',Roboto,Helvetica,Arial,'Noto Sans Bengali','Hind Siliguri','Nirmala UI',Vrinda,sans-serif;color:#16241D;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#FBF8F1;padding:32px 12px;"">
    <tr><td align=""center"">
      <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""max-width:560px;background:#FFFFFF;border:1px solid #E6E0D2;border-radius:16px;overflow:hidden;"">
        <tr><td style=""background:#0E5A43;padding:24px 32px;"">
          <img src=""{{app_url}}/brand/cytanex-mark.png"" alt="""" width=""28"" style=""vertical-align:middle;margin-right:10px;border:none;"" />
          <span style=""color:#FFFFFF;font-size:19px;font-weight:800;letter-spacing:-.3px;vertical-align:middle;"">{{product_name}}</span>
        </td></tr>
        <tr><td style=""padding:32px;"">
          {{content}}
        </td></tr>
        <tr><td style=""padding:20px 32px;background:#FBF8F1;border-top:1px solid #E6E0D2;color:#5E6B62;font-size:12px;line-height:18px;"">
          {{footer_reason}}<br>
          {{support_contact_html}}<br>
          &copy; {{year}} {{product_name}}. {{rights_text}}
        </td></tr>
      </table>
    </td></tr>
  </table>
</body>
</html>";

    /// <summary>
    /// Read once from IOptions.Value in the constructor, so every render uses the same option
    /// values.
    /// </summary>
    private readonly EmailOptions _options;

    public EmailTemplateRenderer(IOptions<EmailOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Only the exact string "bn" selects Bengali; null, "en", "BN" or any other value renders
    /// English.
    /// </summary>
    public RenderedEmail Render(
        EmailTemplate template,
        IReadOnlyDictionary<string, string> tokens,
        string language = null)
    {
        var bn = language == "bn";
        var (subjectTpl, contentTpl) = EmailTemplates.Get(template, bn ? "bn" : "en");

        // The ?? fallback only covers a null SupportEmail, so an empty string is used as-is.
        var support = _options.SupportEmail ?? _options.FromEmail;
        var waDigits = _options.WhatsAppDigits;

        // Keys compare case-insensitively, so a caller's "Product_Name" overrides "product_name".
        var builtIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["product_name"] = _options.ProductName,
            ["app_url"] = _options.AppBaseUrl.TrimEnd('/'),
            ["support_email"] = support,
            ["support_phone"] = _options.SupportPhone,
            ["support_contact_html"] = waDigits != null
                ? $"<a href=\"mailto:{support}\" style=\"color:#0E5A43;\">{support}</a> {(bn ? "অথবা হোয়াটসঅ্যাপ" : "or WhatsApp")} <a href=\"https://wa.me/{waDigits}\" style=\"color:#0E5A43;\">{_options.SupportWhatsApp ?? _options.SupportPhone}</a>"
                : $"<a href=\"mailto:{support}\" style=\"color:#0E5A43;\">{support}</a>",
            ["help_card_html"] = HelpCard(support, _options.SupportPhone, waDigits, bn),
            ["lang"] = bn ? "bn" : "en",
            ["footer_reason"] = bn
                ? $"আপনি এই ইমেইল পাচ্ছেন কারণ এই ঠিকানা দিয়ে {_options.ProductName}-এ একটি অ্যাকাউন্ট খোলা হয়েছে।"
                : $"You're receiving this because an account was created with this email at {_options.ProductName}.",
            ["rights_text"] = bn ? "সর্বস্বত্ব সংরক্ষিত।" : "All rights reserved.",
            ["year"] = DateTime.UtcNow.Year.ToString()
        };

        // The subject is plain text; the body is HTML, so caller values other
        // than "*_html" tokens are HTML-encoded there.
        var htmlTokens = new Dictionary<string, string>(builtIn, StringComparer.OrdinalIgnoreCase);

        // Caller tokens win over built-ins with the same key, in both the subject and the body
        // sets.
        foreach (var kv in tokens)
        {
            builtIn[kv.Key] = kv.Value;
            // Keys ending in "_html" go into the body raw; any other value is encoded, so "<b>"
            // appears as "&lt;b&gt;".
            htmlTokens[kv.Key] = IsHtmlToken(kv.Key) ? kv.Value : WebUtility.HtmlEncode(kv.Value);
        }

        // The subject gets the unencoded values, since it is not HTML.
        var subject = Substitute(subjectTpl, builtIn);
        // A placeholder with no matching token stays in the inner content literally, and the
        // wrapping pass does not rescan it.
        var inner = Substitute(contentTpl, htmlTokens);

        // The rendered content is placed into the outer frame in a second pass.
        var wrapped = Substitute(_outerFrame, new Dictionary<string, string>(htmlTokens)
        {
            ["content"] = inner,
        });

        // The subject is plain text and the body is a complete HTML document.
        return new RenderedEmail(subject, wrapped);
    }

    /// <summary>
    /// Buttons appear in a fixed order: call if a phone is set, WhatsApp if digits were derived,
    /// and email always last.
    /// </summary>
    private static string HelpCard(string supportEmail, string phone, string whatsAppDigits, bool bn)
    {
        var buttons = new List<string>();

        if (!string.IsNullOrWhiteSpace(phone))
        {
            // Only digits and '+' are kept for the tel: link, so "+12 345-678" becomes
            // "+12345678", while the label shows the phone as written.
            var tel = new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
            buttons.Add(Button($"tel:{tel}", bn ? $"কল করুন {phone}" : $"Call {phone}"));
        }
        if (whatsAppDigits != null)
        {
            buttons.Add(Button(
                $"https://wa.me/{whatsAppDigits}",
                bn ? "হোয়াটসঅ্যাপ করুন" : "WhatsApp us"));
        }
        buttons.Add(Button($"mailto:{supportEmail}", bn ? "ইমেইল করুন" : "Email us"));

        // Bengali gets its own card text; the English card below still carries a fixed Bengali
        // line under its English text.
        if (bn)
        {
            return $@"<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""margin:28px 0 4px;background:#F3F6F4;border:1px solid #E6E0D2;border-radius:14px;"">
  <tr><td style=""padding:18px 20px;"">
    <p style=""margin:0 0 4px;font-size:15px;font-weight:700;color:#16241D;"">কোথাও আটকে গেছেন? আমরা আপনার সাথে বসে সেটআপ করে দেব।</p>
    <p style=""margin:0 0 14px;font-size:13px;line-height:21px;color:#5E6B62;"">এই ইমেইলের উত্তর দিন, অথবা প্রতিদিন সকাল ১০টা থেকে রাত ৮টার মধ্যে যোগাযোগ করুন — কোনো খরচ নেই, কোনো বাধ্যবাধকতা নেই।</p>
    {string.Join("\n                    ", buttons)}
  </td></tr>
</table>";
        }

        return $@"<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""margin:28px 0 4px;background:#F3F6F4;border:1px solid #E6E0D2;border-radius:14px;"">
  <tr><td style=""padding:18px 20px;"">
    <p style=""margin:0 0 4px;font-size:15px;font-weight:700;color:#16241D;"">Stuck anywhere? We will set it up with you.</p>
    <p style=""margin:0 0 14px;font-size:13px;line-height:20px;color:#5E6B62;"">Reply to this email, or reach us any day between 10am and 8pm — no charge, no obligation.<br><span style=""color:#0E5A43;"">যেকোনো সমস্যায় আমাদের কল বা হোয়াটসঅ্যাপ করুন — আমরা সেটআপ করে দেব।</span></p>
    {string.Join("\n                ", buttons)}
  </td></tr>
</table>";
    }

    /// <summary>
    /// A null key is never treated as HTML, so its value would be encoded.
    /// </summary>
    private static bool IsHtmlToken(string key) =>
        key != null && key.EndsWith("_html", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds one anchor styled as a button; HelpCard joins several of these with newlines.
    /// </summary>
    private static string Button(string href, string label) =>
        $@"<a href=""{href}"" style=""display:inline-block;margin:0 8px 8px 0;padding:10px 16px;background:#FFFFFF;border:1px solid #0E5A43;border-radius:9px;color:#0E5A43;font-size:13px;font-weight:700;text-decoration:none;"">{label}</a>";

    private static string Substitute(string template, IReadOnlyDictionary<string, string> tokens)
    {
        // Each match is replaced on its own within a single pass, so replacement text is never
        // scanned for further placeholders.
        return TokenRegex().Replace(template, m =>
        {
            var key = m.Groups[1].Value.Trim();
            // A known key with a null value becomes an empty string, and an unknown key leaves the
            // original "{{...}}" text untouched.
            return tokens.TryGetValue(key, out var value) ? value ?? string.Empty : m.Value;
        });
    }

    /// <summary>
    /// Matches double braces with optional inner spaces around a key of word characters, dots or
    /// hyphens, such as "{{ user.first-name }}".
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([\w.-]+)\s*\}\}")]
    private static partial Regex TokenRegex();
}
