/*
 * Kinds of resource, from rooms to fields; Other is 99.
 */
namespace BusinessPlatform.Domain.Enums;
public enum ResourceType { Room = 0, Seat = 1, Table = 2, Vehicle = 3, Package = 4, Field = 5, Other = 99 }
