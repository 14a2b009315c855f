/*
 * Basis for a making charge: Percent, PerVori, PerGram or Fixed.
 */
namespace BusinessPlatform.Domain.Enums;

public enum MakingType { Percent, PerVori, PerGram, Fixed }
