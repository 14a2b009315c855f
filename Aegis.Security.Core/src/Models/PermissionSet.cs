/*
 * Stores granted permissions as bits whose positions come from a shared map of names to indexes,
 * so a set can be turned into a compact byte array and back. Every lookup, count and listing goes
 * through that map.
 */
using System.Collections;

namespace Aegis.Security.Core.Models;

public sealed class PermissionSet
{
    private readonly BitArray _bits;
    private readonly IReadOnlyDictionary<string, int> _index;

    public PermissionSet(IReadOnlyDictionary<string, int> index, IEnumerable<string> granted)
    {
        _index = index;
        // Holds at least one bit even for an empty index. Names missing from the index are
        // skipped, so with index {a:0, b:1} and granted [b, x] only bit 1 is set.
        _bits = new BitArray(Math.Max(index.Count, 1));
        foreach (var p in granted)
            if (index.TryGetValue(p, out var i)) _bits[i] = true;
    }

    public PermissionSet(IReadOnlyDictionary<string, int> index, byte[] bytes)
    {
        _index = index;
        _bits = new BitArray(bytes);
        // Padding bytes can make the array longer than the index, and a shorter array is grown
        // with the new bits false.
        if (_bits.Length < index.Count) _bits.Length = index.Count;
    }

    public int Count
    {
        get
        {
            int n = 0;
            for (int i = 0; i < _bits.Length; i++) if (_bits[i]) n++;
            return n;
        }
    }

    public bool Has(string permission)
        => _index.TryGetValue(permission, out var i) && i < _bits.Length && _bits[i];

    public bool HasAny(params string[] permissions)
    {
        foreach (var p in permissions) if (Has(p)) return true;
        return false;
    }

    public bool HasAll(params string[] permissions)
    {
        foreach (var p in permissions) if (!Has(p)) return false;
        return true;
    }

    public byte[] ToBytes()
    {
        // Rounds up to whole bytes, so 10 bits need 2 bytes. Bit 0 lands in the lowest bit of the
        // first byte, so the example set above becomes the single byte 2.
        var bytes = new byte[(_bits.Length + 7) / 8];
        _bits.CopyTo(bytes, 0);
        return bytes;
    }

    public IReadOnlyCollection<string> ToList()
    {
        var list = new List<string>();
        foreach (var kv in _index)
            if (kv.Value < _bits.Length && _bits[kv.Value]) list.Add(kv.Key);
        return list;
    }
}
