/*
 * Chooses whether permissions are encoded as a hash or a bitmap.
 */
namespace Aegis.Security.Core.Enums;

public enum PermissionEncoding
{
    Hash,
    Bitmap
}
