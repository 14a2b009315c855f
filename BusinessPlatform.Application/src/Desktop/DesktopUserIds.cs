using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Desktop ↔ Cloud User-Id translation, kept in ONE place so pulled and pushed rows
/// translate consistently.
/// </summary>
public static class DesktopUserIds
{
    /// <summary>Local GUID → Cloud GUID, rewritten anywhere in an outbound (pushed) row body.
    /// Case-insensitive GUID match. The JSON body is kept opaque; only GUID tokens that
    /// exactly match a mapped local id are rewritten, so all other values are untouched.</summary>
    public static string ToCloud(string body, IReadOnlyDictionary<Guid, Guid> localToCloud)
    {
        // Replacement is sequential over the running result, so a cloud id that is itself another
        // entry's local id can be rewritten again by a later pass, depending on dictionary order.
        var result = body;
        foreach (var (local, cloud) in localToCloud)
        {
            // Identical ids need no rewrite; skipping them saves a full regex pass over the body.
            if (local == cloud) continue;
            // Escaping keeps the GUID text literal; a GUID has only hex digits and hyphens, so the
            // pattern matches exactly that id in either case.
            result = Regex.Replace(result, Regex.Escape(local.ToString()), cloud.ToString(),
                RegexOptions.IgnoreCase);
        }
        return result;
    }

    /// <summary>
    /// Cloud row → desktop row. Every property passes through untouched, except that each
    /// <c>*UserId</c> property holding a mapped Cloud GUID is translated to its local GUID
    /// via <paramref name="cloudToLocal"/>.
    /// </summary>
    public static JsonObject ToLocal(
        JsonElement row, IReadOnlyDictionary<Guid, Guid> cloudToLocal)
    {
        // The re-parse gives a mutable copy, leaving the caller's element unchanged.
        var obj = JsonNode.Parse(row.GetRawText())!.AsObject();

        // Keys are snapshotted with ToList because assigning obj[key] while enumerating the object
        // would invalidate the enumerator.
        foreach (var key in obj.Where(p => p.Key.EndsWith("UserId", StringComparison.Ordinal))
                               .ToList())
        {
            // Only string GUIDs found in the map change; null, numeric, unparsable or unmapped
            // values keep their cloud text.
            if (key.Value is { } node
                && node.GetValueKind() == JsonValueKind.String
                && Guid.TryParse(node.GetValue<string>(), out var g)
                && cloudToLocal.TryGetValue(g, out var local))
                obj[key.Key] = local.ToString();
        }
        return obj;
    }
}
