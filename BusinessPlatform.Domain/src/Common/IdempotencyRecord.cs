/*
 * Per-business record pairing a key and operation name with a JSON response.
 */
namespace BusinessPlatform.Domain.Common;

public class IdempotencyRecord : TenantEntity
{
    public Guid Key { get; set; }
    public string Operation { get; set; } = null!;
    public string ResponseJson { get; set; } = null!;
}
