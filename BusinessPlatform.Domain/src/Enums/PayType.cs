namespace BusinessPlatform.Domain.Enums;
// Snapshot per payroll run (never read live). Monthly divides by the tenant's monthly working days (payroll policy).
public enum PayType { Monthly = 0, Daily = 1, PerPiece = 2 }
