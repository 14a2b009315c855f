/*
 * Input record holding an optional SignupLeadStatus and an optional note, either of which may be
 * null.
 */
using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;
public sealed record UpdateLeadInput(SignupLeadStatus? Status, string? Note);
