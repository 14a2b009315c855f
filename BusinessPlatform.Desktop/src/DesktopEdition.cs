using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;

namespace BusinessPlatform.Desktop;

/// <summary>
/// The desktop edition's answer: a desktop, numbering its documents under the series its licence
/// was issued with, or, on a computer that follows a shop's hub, under the series that hub handed it.
/// </summary>
public sealed class DesktopEdition(DesktopLicenseManager licenses, DesktopSyncState sync) : IEditionInfo
{
    public bool IsDesktop => true;

    public string? DocumentSeries => licenses.Current.Claims?.SeriesCode;

    public string? DocumentSeriesFor(Guid businessId) => sync.HubSeriesFor(businessId) ?? DocumentSeries;
}
