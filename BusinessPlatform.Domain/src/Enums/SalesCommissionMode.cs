/*
 * Basis for sales commission: none, on sales, or on achievement.
 */
namespace BusinessPlatform.Domain.Enums;
public enum SalesCommissionMode { None = 0, OnSales = 1, OnAchievement = 2 }
