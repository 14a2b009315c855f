/*
 * A flags enum whose values combine, so Jwt | Cookie equals 3.
 */
namespace Aegis.Security.Core.Enums;

[Flags]
public enum AuthMode
{
    None = 0,
    Jwt = 1,
    Cookie = 2,
    ApiKey = 4
}
