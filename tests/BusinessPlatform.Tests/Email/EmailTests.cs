/*
 * Tests the email layer. EmailTemplateRenderer picks Bengali or English text and encodes caller
 * values, SmtpEmailSender refuses a WhatsApp placeholder address, and AddBusinessPlatformEmail
 * registers an SMTP or a null sender depending on whether Email:Host is set. The shared options
 * give the renderer its product name and the base URL that brand links start from.
 */
using BusinessPlatform.Email;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Tests.Email;

public class EmailTests
{
    /// <summary>
    /// AppBaseUrl ends in a slash, and each rendered body is expected to contain it followed by
    /// brand/.
    /// </summary>
    private static readonly IOptions<EmailOptions> Options = Microsoft.Extensions.Options.Options.Create(
        new EmailOptions { Host = "127.0.0.1", Port = 2525, FromEmail = "noreply@shop.test", ProductName = "Shop", AppBaseUrl = "https://app.test/" });

    [Theory]
    [InlineData("bn", EmailTemplate.PasswordReset, "পাসওয়ার্ড রিসেট করুন", "lang=\"bn\"")]
    [InlineData("bn", EmailTemplate.Welcome, "You're all set", "lang=\"bn\"")]
    [InlineData(null, EmailTemplate.PasswordReset, "Reset your password", "lang=\"en\"")]
    public void Bengali_text_is_used_where_a_template_has_it_and_English_otherwise(
        string? language, EmailTemplate template, string expectedText, string expectedLang)
    {
        // The null language goes through the null-forgiving operator and English is then expected.
        // English is also expected for a template with no Bengali text, such as Welcome.
        var rendered = new EmailTemplateRenderer(Options).Render(template,
            new Dictionary<string, string> { ["name"] = "Rahim" }, language!);

        Assert.Contains(expectedText, rendered.HtmlBody);
        Assert.Contains(expectedLang, rendered.HtmlBody);
        Assert.Contains("https://app.test/brand/", rendered.HtmlBody);
    }

    [Fact]
    public void Caller_values_are_encoded_in_the_body_but_not_in_the_subject_or_html_tokens()
    {
        // Campaign takes its subject from the values. The name value is expected HTML-encoded and
        // the note_html value raw, while the subject stays unencoded.
        var rendered = new EmailTemplateRenderer(Options).Render(EmailTemplate.Campaign,
            new Dictionary<string, string>
            {
                ["subject"] = "Tom & Jerry's offer",
                ["name"] = "<b>Tom</b>",
                ["note_html"] = "<p>Raw paragraph</p>",
            });

        Assert.Equal("Tom & Jerry's offer", rendered.Subject);
        Assert.Contains("Hi &lt;b&gt;Tom&lt;/b&gt;,", rendered.HtmlBody);
        Assert.Contains("<p>Raw paragraph</p>", rendered.HtmlBody);
        // VerifyEmail and EmailVerification are two names for the same enum value.
        Assert.Equal(EmailTemplate.VerifyEmail, EmailTemplate.EmailVerification);
    }

    [Fact]
    public async Task A_whatsapp_placeholder_address_is_never_handed_to_the_mail_server()
    {
        var sender = new SmtpEmailSender(Options, NullLogger<SmtpEmailSender>.Instance);
        // For this address SendAsync is expected to return false.
        var sent = await sender.SendAsync(new EmailMessage
        {
            To = new EmailAddress("8801711000000@wa.cytanex"), Subject = "s", HtmlBody = "<p>b</p>",
        });
        Assert.False(sent);
    }

    [Theory]
    [InlineData(null, typeof(NullEmailSender))]
    [InlineData("smtp.local", typeof(SmtpEmailSender))]
    public void The_smtp_sender_is_registered_only_when_a_host_is_set(string? host, Type expected)
    {
        // An in-memory config with Email:Host either null or set. The resolved IEmailSender must
        // be exactly the expected type, because Assert.IsType rejects subclasses.
        var config = new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Email:Host"] = host }).Build();
        var services = new ServiceCollection().AddLogging().AddBusinessPlatformEmail(config, "Email");
        using var provider = services.BuildServiceProvider();
        Assert.IsType(expected, provider.GetRequiredService<IEmailSender>());
    }
}
