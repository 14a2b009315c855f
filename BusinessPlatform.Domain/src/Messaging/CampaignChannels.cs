using System;

namespace BusinessPlatform.Domain.Messaging;

// Which delivery channels a campaign targets.
[Flags]
public enum CampaignChannels
{
    None = 0,
    /// <summary>
    /// Each channel is its own bit, so targets combine, e.g. Push | Sms = 9.
    /// </summary>
    Push = 1 << 0,
    InApp = 1 << 1,
    Email = 1 << 2,
    Sms = 1 << 3,
    WhatsApp = 1 << 4,
    /// <summary>Names the template catalogue uses for Email and WhatsApp.</summary>
    Mail = Email,
    Whatsapp = WhatsApp
}
