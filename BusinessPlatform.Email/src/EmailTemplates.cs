/*
 * Supplies the English wording and HTML frame for outgoing email as raw strings with {{key}}
 * slots: one shared page shell, plus a subject line and body fragment for each EmailTemplate
 * value. The language-aware Get tries the Bengali set first and otherwise hands off to the English
 * switch, so both paths return the same (Subject, ContentHtml) pair. The switch is a stateless
 * mapping. Outreach bodies share the {{note_html}} and {{help_card_html}} slots, and
 * OutreachCustom and Campaign take their whole subject from {{subject}}. Nothing here sends,
 * escapes or substitutes values.
 */
namespace BusinessPlatform.Email;

/// <summary>
/// Holds the shared HTML shell and the English subject and body for every EmailTemplate value.
/// Placeholders are written as {{key}}, and this file never fills them in, so the caller has to
/// supply every key a chosen template uses. Any placeholder the caller does not fill reaches the
/// reader as literal braces.
/// </summary>
internal static class EmailTemplates
{
    /// <summary>
    /// This is the outer page that every message is wrapped in, and the template body goes into
    /// {{content}}. The layout uses nested presentation tables and inline styles throughout, with
    /// no stylesheet and no flex or grid. That keeps it to the HTML subset that mail clients render
    /// the same way. The font stack ends with Bengali-capable faces so that Bengali text from
    /// EmailTemplatesBn falls back to a font that has those glyphs. {{lang}} should match the
    /// language whose text is in {{content}}. The logo path is built from {{app_url}}, so app_url
    /// must be an absolute base URL without a trailing slash, or the image link breaks. The same
    /// rule applies to every {{app_url}}/... link in the templates below. Two slots,
    /// {{support_contact_html}} and {{footer_reason}}, are dropped in as raw markup, so whatever
    /// fills them must already be valid HTML.
    /// </summary>
    public const string Layout = """
        <!doctype html>
        <html lang="{{lang}}">
        <head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"></head>
        <body style="margin:0;padding:0;background:#FBF8F1;font-family:'Segoe UI',Roboto,Helvetica,Arial,'Noto Sans Bengali','Hind Siliguri','Nirmala UI',Vrinda,sans-serif;color:#16241D;">
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#FBF8F1;padding:32px 12px;">
            <tr><td align="center">
              <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="max-width:560px;background:#FFFFFF;border:1px solid #E6E0D2;border-radius:16px;overflow:hidden;">
                <tr><td style="background:#0E5A43;padding:24px 32px;">
                  <img src="{{app_url}}/brand/cytanex-mark.png" alt="" width="28" style="vertical-align:middle;margin-right:10px;border:none;" />
                  <span style="color:#FFFFFF;font-size:19px;font-weight:800;letter-spacing:-.3px;vertical-align:middle;">{{product_name}}</span>
                </td></tr>
                <tr><td style="padding:32px;">
                  {{content}}
                </td></tr>
                <tr><td style="padding:20px 32px;background:#FBF8F1;border-top:1px solid #E6E0D2;color:#5E6B62;font-size:12px;line-height:18px;">
                  {{footer_reason}}<br>
                  {{support_contact_html}}<br>
                  &copy; {{year}} {{product_name}}. {{rights_text}}
                </td></tr>
              </table>
            </td></tr>
          </table>
        </body>
        </html>
        """;

    /// <summary>
    /// Picks the text for a message. Only the exact string "bn" asks for Bengali. Values such as
    /// "BN" or "bn-BD" fall through to English, as does null, which simply fails the comparison.
    /// </summary>
    public static (string Subject, string ContentHtml) Get(EmailTemplate template, string language)
    {
        // EmailTemplatesBn.Get is expected to return null for a template that has no Bengali text.
        // In that case that one message goes out in English rather than failing. A Bengali user
        // can therefore get a mix of languages across different messages, but never within one
        // message.
        if (language == "bn" && EmailTemplatesBn.Get(template) is { } bn)
            return bn;

        // Overload resolution sends this call to the one-argument Get, so it does not recurse. For
        // example, Get(EmailTemplate.Welcome, "bn-BD") fails the exact "bn" test and returns the
        // English Welcome pair. An enum value that has no arm of its own lands in the switch's
        // discard case, which returns "{{product_name}}" as the subject and "<p>{{content}}</p>"
        // as the body.
        return Get(template);
    }

    /// <summary>
    /// Returns the English subject and body for a template. The subject holds the same {{key}}
    /// tokens as the body and needs the same filling. It is a mail header, so any value substituted
    /// into it should not carry markup or line breaks. Values placed inside href attributes, such
    /// as verify_url and reset_url, end up in an attribute and in visible text at once. They
    /// therefore have to be valid in both places.
    /// </summary>
    public static (string Subject, string ContentHtml) Get(EmailTemplate template) => template switch
    {
        EmailTemplate.VerifyEmail => (
            "Verify your email for {{product_name}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Confirm your email</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}},</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Welcome to {{product_name}}! Please confirm your email address to activate your account and start your free trial.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{verify_url}}" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Verify email address</a></td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">This link expires in {{expiry_hours}} hours. If the button doesn't work, copy and paste this URL:<br><a href="{{verify_url}}" style="color:#0E5A43;word-break:break-all;">{{verify_url}}</a></p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">If you didn't create this account, you can safely ignore this email.</p>
            """
        ),
        EmailTemplate.Welcome => (
            "Welcome to {{product_name}} 🎉",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">You're all set, {{name}}!</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Your email is verified and your <strong>{{trial_days}}-day free trial</strong> is now active — every feature unlocked, no payment required.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Create your first business and start selling in minutes.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/login" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Go to your dashboard</a></td></tr></table>
            """
        ),
        EmailTemplate.OneTimeCode => (
            "{{code}} is your {{product_name}} verification code",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your verification code</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, enter this code to {{purpose_text}}.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:12px;background:#F3F6F4;border:1px solid #E6E0D2;padding:18px 28px;">
              <span style="font-family:'SFMono-Regular',Consolas,'Liberation Mono',Menlo,monospace;font-size:32px;font-weight:700;letter-spacing:10px;color:#0E5A43;">{{code}}</span>
            </td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">The code expires in {{expiry_minutes}} minutes and can be used once.</p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">If you didn't ask for this, ignore this email — nothing has changed on your account. Never share this code with anyone, including someone claiming to be from {{product_name}}.</p>
            """
        ),
        EmailTemplate.PasswordReset => (
            "Reset your {{product_name}} password",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Reset your password</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, we received a request to reset your password. Click below to choose a new one.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{reset_url}}" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Reset password</a></td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">This link expires in {{expiry_minutes}} minutes and can be used once. If the button doesn't work, copy and paste this URL:<br><a href="{{reset_url}}" style="color:#0E5A43;word-break:break-all;">{{reset_url}}</a></p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">If you didn't request this, you can ignore this email — your password won't change.</p>
            """
        ),
        EmailTemplate.PaymentSubmitted => (
            "We received your payment for {{plan_name}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Payment received — verifying now</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, thanks! We've recorded your bKash payment and our team is verifying it. Your <strong>{{plan_name}}</strong> plan activates as soon as it's confirmed (usually within a few hours).</p>
            <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:18px 0;border:1px solid #E6E0D2;border-radius:12px;">
              <tr><td style="padding:12px 16px;color:#5E6B62;font-size:13px;">Plan</td><td style="padding:12px 16px;text-align:right;font-weight:700;font-size:14px;color:#16241D;">{{plan_name}} ({{cycle}})</td></tr>
              <tr><td style="padding:12px 16px;color:#5E6B62;font-size:13px;border-top:1px solid #E6E0D2;">Amount</td><td style="padding:12px 16px;text-align:right;font-weight:700;font-size:14px;color:#16241D;border-top:1px solid #E6E0D2;">{{currency}} {{amount}}</td></tr>
              <tr><td style="padding:12px 16px;color:#5E6B62;font-size:13px;border-top:1px solid #E6E0D2;">bKash TrxID</td><td style="padding:12px 16px;text-align:right;font-weight:700;font-size:14px;color:#16241D;border-top:1px solid #E6E0D2;">{{trx_id}}</td></tr>
            </table>
            """
        ),
        EmailTemplate.PaymentVerified => (
            "Your {{plan_name}} plan is now active ✅",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Payment verified — you're live!</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Great news {{name}}, your payment is confirmed and your <strong>{{plan_name}}</strong> plan is active until <strong>{{period_end}}</strong>.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/login" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Open dashboard</a></td></tr></table>
            """
        ),
        EmailTemplate.PaymentRejected => (
            "Action needed: payment for {{plan_name}} couldn't be verified",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">We couldn't verify your payment</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, unfortunately we couldn't verify your bKash payment for the <strong>{{plan_name}}</strong> plan.</p>
            <p style="margin:0 0 8px;font-size:14px;line-height:22px;color:#B91C1C;background:#FEF2F2;border:1px solid #FECACA;border-radius:10px;padding:12px 14px;">Reason: {{reason}}</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Please double-check the transaction details and submit again, or reach out to support.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/billing" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Try again</a></td></tr></table>
            """
        ),
        EmailTemplate.DesktopLicense => (
            "Your {{product_name}} license — {{plan_name}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Payment verified — here is your license</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Thank you {{name}}! Your <strong>{{product_name}} {{plan_name}}</strong> license is ready, for up to {{seats}}, for life.</p>
            <p style="margin:16px 0 6px;font-size:13px;color:#5E6B62;">Your license key</p>
            <p style="margin:0 0 16px;font-family:Consolas,Menlo,monospace;font-size:20px;font-weight:700;letter-spacing:1px;color:#16241D;background:#F2F6F3;border:1px solid #D7E3DA;border-radius:10px;padding:14px 16px;">{{license_key}}</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">If you ordered from inside the app, that computer has already unlocked by itself. Anywhere else: install the app, open it and enter this key.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/desktop#download" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">{{call_to_action}}</a></td></tr></table>
            <p style="margin:0;font-size:13px;line-height:20px;color:#5E6B62;">Keep this email — the key is shown only here and to our support team.</p>
            """
        ),
        EmailTemplate.TrialEnding => (
            "{{days_left}} days left in your {{product_name}} trial",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your free trial is ending soon</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, you have <strong>{{days_left}} days</strong> left in your free trial. Pick a plan now to keep your businesses, data and team without interruption.</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/billing" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Choose a plan</a></td></tr></table>
            """
        ),
        EmailTemplate.OutreachGettingStarted => (
            "Shall we set up your shop together{{name_suffix}}?",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Let's get your shop running</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, you created a {{product_name}} account but haven't set up a business yet — so nothing is ready to use.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">It takes about two minutes: name your shop, pick what you sell, and you are in. If you would rather we did it with you on a call, we will.</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/onboarding" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Set up my shop</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachAddProducts => (
            "Add your items to {{business_name_plain}} — we can do it for you",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your shop is ready. It just needs your items.</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, {{business_name_html}} is set up — but there are no products in it yet, so billing, stock and reports have nothing to work with.</p>
            <p style="margin:0 0 4px;font-size:15px;line-height:23px;color:#5E6B62;">Three ways to do it, quickest first:</p>
            <ol style="margin:0 0 8px;padding-left:20px;font-size:15px;line-height:24px;color:#5E6B62;">
              <li><strong>Send us your list</strong> — a photo of your register, an Excel file, anything. We will load it for you, free.</li>
              <li><strong>Import a file</strong> from Products → Import.</li>
              <li><strong>Add as you sell</strong> — type a name and a price at the till and it is saved.</li>
            </ol>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/products" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Add my products</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachFirstSale => (
            "Make your first sale on {{product_name}} today{{name_suffix}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Everything is ready for your first bill</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, your items are in {{business_name_html}} — the only thing left is to bill one customer with it.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Open the till, tap two items, take the cash. The invoice prints, the stock comes down and the day's profit appears on your dashboard on its own. That is the whole product, in one sale.</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/pos" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Open the till</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachWeMissYou => (
            "Everything at {{business_name_plain}} is still here{{name_suffix}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your shop is waiting for you</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, we noticed nothing has been billed at {{business_name_html}} for a while. Your products, customers and past sales are all exactly where you left them.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">If something got in the way — a screen that was confusing, a report that didn't match your register, a feature you needed and couldn't find — tell us. We would genuinely like to know, and most of it we can fix or show you in five minutes.</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/dashboard" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Open my shop</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachPaidNotUsing => (
            "You have paid for {{product_name}} — let us make it worth it",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Let's put your plan to work</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, thank you for subscribing. Your plan is active on {{business_name_html}}, but it is barely being used — and a plan nobody uses is money we would rather you got value from.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Let us set it up properly <strong>for</strong> you: your product list loaded, your opening stock entered, your staff added and your invoice designed with your logo. It is free, it takes one session, and afterwards the shop runs on it.</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/dashboard" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Open my dashboard</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachTrialEnding => (
            "Your {{product_name}} trial ends soon{{name_suffix}}",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your free trial is almost over</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, your free trial of {{product_name}} ends in the next two days. Everything you have set up in {{business_name_html}} stays exactly as it is when you choose a plan.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Three things that make the decision easier:</p>
            <ul style="margin:0 0 8px;padding-left:20px;font-size:15px;line-height:24px;color:#5E6B62;">
              <li><strong>From ৳499 a month</strong>, or less per month when you pay for 3, 6 or 12 months at once — the 6-month term gives you a month free.</li>
              <li><strong>30-day money-back guarantee</strong> on your first payment. If it is not right for your business, we refund it.</li>
              <li><strong>Free setup help</strong> — we can import your products and enter your opening stock and dues for you.</li>
            </ul>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/billing" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Choose my plan</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachTrialEnded => (
            "Your {{product_name}} data is safe — pick up where you left off",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Your trial has ended. Your data hasn't gone anywhere.</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, your free trial ended, so {{business_name_html}} is paused. Nothing has been deleted: your products, customers, dues and sales are all kept, and everything opens again the moment a plan is active.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">If the trial was too short to get properly set up, message us on WhatsApp or call us. We will load your product list for you and walk you through your first sales on a call, in Bangla.</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Plans start at ৳499 a month, the 6-month term gives you a month free, and your first payment is covered by our 30-day money-back guarantee.</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/billing" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Reactivate my shop</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachWelcomeHelp => (
            "Welcome to {{product_name}}{{name_suffix}} — can we set things up for you?",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">Welcome aboard. Two things we can do for you, free.</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}}, thank you for setting up {{business_name_html}}. We would like your first week to be easy, so:</p>
            <ol style="margin:0 0 8px;padding-left:20px;font-size:15px;line-height:24px;color:#5E6B62;">
              <li><strong>Send us your product list</strong> — a photo of your register, an Excel file, a price list, anything. We will load it into your shop for you.</li>
              <li><strong>A one-to-one session</strong> — 15 minutes on a call or WhatsApp, where we show you how to bill, keep stock and collect dues for your kind of shop. Just say a time that suits you.</li>
            </ol>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Reply to this e-mail or message us on WhatsApp — a person answers.</p>
            {{note_html}}
            {{help_card_html}}
            """
        ),
        EmailTemplate.OutreachCustom => (
            "{{subject}}",
            """
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}},</p>
            {{note_html}}
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{app_url}}/dashboard" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">Open {{product_name}}</a></td></tr></table>
            {{help_card_html}}
            """
        ),
        EmailTemplate.Campaign => (
            "{{subject}}",
            """
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">Hi {{name}},</p>
            {{note_html}}
            """
        ),
        _ => ("{{product_name}}", "<p>{{content}}</p>"),
    };
}
