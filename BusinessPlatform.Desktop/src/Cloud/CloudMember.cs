using System;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// A cloud tenant member: the cloud member id and the corresponding Aegis user id
/// </summary>
/// <param name="Id">Cloud member id</param>
/// <param name="AegisUserId">Aegis user id</param>
public sealed record CloudMember(Guid Id, Guid AegisUserId);
