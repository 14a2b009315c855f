/*
 * Lists signup lead states, from New (0) through Dismissed (3).
 */
namespace BusinessPlatform.Domain.Marketing;

public enum SignupLeadStatus
{
    New = 0, Contacted = 1, Registered = 2, Dismissed = 3
}
