namespace Aegis.Security.Core.Entities;

/// <summary>
/// Row of the Claims table of the Aegis store; no code reads members of its own yet.
/// </summary>
public class AegisClaim : AegisEntity<Guid>
{
}
