using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Email;

public static class DependencyInjection
{
    public static IServiceCollection AddBusinessPlatformEmail(
        this IServiceCollection services,
        IConfiguration config,
        string sectionName = "Email")
    {
        services.Configure<EmailOptions>(config.GetSection(sectionName));
        services.AddSingleton<IEmailTemplateRenderer, EmailTemplateRenderer>();

        // Use the real sender only when an SMTP host is configured;
        // otherwise fall back to the null sender.
        var opts = config.GetSection(sectionName).Get<EmailOptions>() ?? new EmailOptions();
        if (opts.IsConfigured)
        {
            services.AddSingleton<IEmailSender, SmtpEmailSender>();
        }
        else
        {
            services.AddSingleton<IEmailSender, NullEmailSender>();
        }
        return services;
    }
}
