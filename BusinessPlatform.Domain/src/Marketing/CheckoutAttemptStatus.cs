/*
 * Lists follow-up states for a checkout attempt: open, contacted or dismissed.
 */
namespace BusinessPlatform.Domain.Marketing;

public enum CheckoutAttemptStatus
{
    Open = 0, Contacted = 1, Dismissed = 2
}
