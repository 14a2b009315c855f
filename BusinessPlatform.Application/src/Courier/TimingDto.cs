namespace BusinessPlatform.Application.Courier;

// Detailed courier DTOs: timing / analytics / insight / buyer segments.

/// <summary>Per-hour parcel + delivered counts (hour is 0–23).</summary>
public sealed record TimingHourDto(int Hour, int Parcels, int Delivered);

/// <summary>Per-weekday parcel + delivered counts and the parcels' share.</summary>
public sealed record TimingWeekdayDto(string Day, int Parcels, int Delivered, double Share);

/// <summary>Delivery timing/analytics for a courier.</summary>
public sealed record TimingDto(IReadOnlyList<TimingHourDto> Hourly, IReadOnlyList<TimingWeekdayDto> Weekday, int BestHour, string BestDay, int TotalParcels);

/// <summary>Rule‑based insight tile.</summary>
public sealed record InsightDto(string Kind, string Tone, IReadOnlyDictionary<string, string> Facts);

/// <summary>A buyer-conversion callout: count of parcel buyers by funnel state.</summary>
public sealed record BuyerSegmentDto(string Key, int Count);
