/*
 * Outreach channel and send status for outgoing messages.
 */
namespace BusinessPlatform.Domain.Enums;

public enum OutreachChannel { Email, Sms, WhatsApp }
public enum OutreachStatus { Queued, Sending, Sent, Failed }
