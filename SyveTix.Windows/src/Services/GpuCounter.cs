/*
 * Reads 3D GPU load through Windows PDH. TryCreate opens a query, adds one wildcard counter
 * spanning every 3D engine instance and collects once; Read collects again, sizes and fills a
 * buffer of per-instance double rows and sums them; Dispose closes the query, after which Read
 * returns null.
 */
using System.Runtime.InteropServices;
using SyveTix.Windows.Desktop;

namespace SyveTix.Windows.Services;

/// <summary>GPU utilisation (0-1) via the PDH "GPU Engine" 3D counters (Win10 1709+): the sum over all
/// 3D engine instances, clamped. Create once; Read on a slow poll.</summary>
public sealed class GpuCounter : IDisposable
{
    private nint _query, _counter;

    private GpuCounter(nint q, nint c) { _query = q; _counter = c; }

    public static GpuCounter? TryCreate()
    {
        if (Native.PdhOpenQuery(null, nint.Zero, out var q) != 0) return null;
        if (Native.PdhAddEnglishCounter(q, "\\GPU Engine(*engtype_3D)\\Utilization Percentage", nint.Zero, out var c) != 0)
        { Native.PdhCloseQuery(q); return null; }
        Native.PdhCollectQueryData(q); // prime the rate baseline
        return new GpuCounter(q, c);
    }

    public double? Read()
    {
        if (_query == nint.Zero || Native.PdhCollectQueryData(_query) != 0) return null;
        uint size = 0, count;
        // The first call passes no buffer, so it only reports the byte size it needs; any other
        // status or a zero size gives null.
        if (Native.PdhGetFormattedCounterArray(_counter, 0x00000200, ref size, out count, nint.Zero) != 0x800007d2u
            || size == 0) return null;
        var buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Native.PdhGetFormattedCounterArray(_counter, 0x00000200, ref size, out count, buf) != 0) return null;
            var total = 0.0;
            var rowSize = Marshal.SizeOf<Native.PDH_ITEM_DOUBLE>();
            for (var i = 0; i < count; i++)
            {
                var it = Marshal.PtrToStructure<Native.PDH_ITEM_DOUBLE>(buf + i * rowSize);
                if (it.CStatus != 0 || !double.IsFinite(it.Value)) continue;
                total += it.Value;
            }
            // Instances at 30 and 85 percent sum to 115, giving 1.15, which is clamped to 1.
            return Math.Clamp(total / 100.0, 0, 1);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public void Dispose() { if (_query != nint.Zero) Native.PdhCloseQuery(_query); _query = nint.Zero; }
}
