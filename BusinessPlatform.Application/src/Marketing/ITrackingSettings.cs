namespace BusinessPlatform.Application.Marketing;

/// <summary>The single source for tracking behavior, read at every call site
/// instead of IOptions. Effective is the snapshot delivery uses; Stored is
/// the DB values alone (what the admin console shows/edits). Save and
/// ReloadAsync swap Stored and Effective together in ONE atomic replacement,
/// so a concurrent reader can never observe a torn pair.</summary>
public interface ITrackingSettings
{
    /// <summary>The snapshot delivery and the front-end endpoint use. Point-
    /// in-time stable for the caller's whole operation — read it once. No
    /// per-view DB query.</summary>
    TrackingSettings Effective { get; }

    /// <summary>The DB-stored values for the admin console.</summary>
    TrackingSettings Stored { get; }

    /// <summary>Load Stored and refresh Effective from it.</summary>
    Task ReloadAsync(CancellationToken ct);

    /// <summary>Persist a new snapshot as settings rows and refresh. Callers
    /// pass a complete snapshot (the admin console edits every field).</summary>
    Task SaveAsync(TrackingSettings settings, CancellationToken ct);
}
