using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Subscriptions
{
    /// <summary>Eén dag-bucket van gebruik per kanaal (web, telefoon,
    /// desktop).</summary>
    public sealed record ChannelDayDto(
        DateOnly Day,
        int Web,
        int Phone,
        int Desktop);

    /// <summary>Licentie- en device-tellingen: actieve licenties per soort,
    /// beschikbare plaatsen en plaatsen die de laatste 30 dagen gezien
    /// zijn.</summary>
    public sealed record LicenceDevicesDto(
        int ActiveLicences,
        int DesktopLicences,
        int PhoneLicences,
        int ComboLicences,
        int PcSeats,
        int PhoneSeats,
        int PcSeen30d,
        int PhoneSeen30d);

    /// <summary>Activatie-funnel over een aantal dagen, als reeks
    /// stappen.</summary>
    public sealed record ActivationFunnelDto(
        int Days,
        IReadOnlyList<FunnelStepDto> Steps);

    /// <summary>
    /// One step of ActivationFunnelDto. The record has no position or index field, so the funnel
    /// order comes only from where the step sits in the Steps list. Key names the step and People
    /// is the person count for that step within the funnel's Days window. Nothing here checks that
    /// People drops from one step to the next.
    /// </summary>
    public sealed record FunnelStepDto(
        string Key,
        int People);

    /// <summary>Aantal actieve personen vandaag, de laatste 7 en de laatste
    /// 30 dagen.</summary>
    public sealed record PeopleActiveDto(
        int Today,
        int Last7,
        int Last30);

    /// <summary>Eén get voor de hele admin-pagina — Channels, Daily,
    /// Licences, TrackingSince en Everyone.</summary>
    public sealed record ChannelStatsDto(
        IReadOnlyList<ChannelUsageDto> Channels,
        IReadOnlyList<ChannelDayDto> Daily,
        LicenceDevicesDto Licences,
        DateOnly TrackingSince,
        PeopleActiveDto Everyone);

    /// <summary>Aantal gratis maanden dat wordt toegekend.</summary>
    public sealed record AddFreeMonthsInput(int Months);
}
