/*
 * Exposes the current caller as an AegisUserContext, plus a nullable user id.
 */
using Aegis.Security.Core.Models;

namespace Aegis.Security.Core.Abstractions;

public interface IAegisUserContext
{
    AegisUserContext Current { get; }
    Guid? UserId { get; }
}
