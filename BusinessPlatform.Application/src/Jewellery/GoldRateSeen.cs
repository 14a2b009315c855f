/*
 * Holds one karat's sell and buy rate, each priced per vori.
 */
namespace BusinessPlatform.Application.Jewellery;

public sealed record GoldRateSeen(string Karat, decimal SellPerVori, decimal BuyPerVori);
