/*
 * Immutable positional record carrying a user's Guid, email and name.
 */
using System;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AccountIdentityDto(Guid UserId, string Email, string Name);
