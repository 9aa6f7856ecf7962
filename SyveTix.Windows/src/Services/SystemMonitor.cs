using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Native;

namespace SyveTix.Windows.Services;

/// <summary>
/// One machine-wide 3-second sampler shared by every compute widget. Each call site is
/// Retain/Release-counted, so the timer only runs while at least one compute-widget window
/// is open and any number of them share one set of readings (several widgets each sampling
/// on their own would multiply the cost for identical data).
/// </summary>
public sealed class SystemMonitor
{
    public sealed record Stats(double Cpu, double MemUsed, double MemTotal, double DiskUsed, double DiskFree,
        double? Battery, bool Charging, int BatteryMinutes, double NetIn, double NetOut, double[] CpuHistory)
    {
        public double[] NetInHistory  { get; init; } = new double[30];
        public double[] NetOutHistory { get; init; } = new double[30];
        /// <summary>GPU utilisation 0-1; null when no GPU counter is active.</summary>
        public double? Gpu { get; init; }
        public double[] GpuHistory { get; init; } = new double[30];
    }

    public static SystemMonitor Shared { get; } = new();
    public Stats Current { get; private set; } = new(0, 0, 1, 0, 0, null, false, -1, 0, 0, new double[30]);
    public event Action? Updated;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private int _refs;
    private ulong _prevIdle, _prevTotal;
    private long _prevIn, _prevOut;
    private DateTime _prevNetAt, _lastSlow;
    private double _diskUsed, _diskFree;
    private int _gpuRefs; private GpuCounter? _gpu;
    private SystemMonitor()
    {
        _timer.Tick += (_, _) => Sample();
    }

    /// <summary>The GPU counter is costlier than the rest, so it samples only while a widget
    /// showing it is open. Ref-counted like the timer: the last release disposes it even if
    /// other compute widgets remain.</summary>
    public void RetainGpu() { if (++_gpuRefs == 1) _gpu = GpuCounter.TryCreate(); Retain(); }
    /// <summary>
    /// Resetting to zero stops an unmatched release from leaving the count negative.
    /// </summary>
    public void ReleaseGpu() { if (--_gpuRefs <= 0) { _gpuRefs = 0; _gpu?.Dispose(); _gpu = null; } Release(); }

    /// <summary>
    /// The first retain samples at once, so a new widget doesn't wait 3 s for data.
    /// </summary>
    public void Retain() { if (++_refs == 1) { Sample(); _timer.Start(); } }
    public void Release()
    {
        if (--_refs > 0) return;
        _refs = 0;
        _timer.Stop();
        // Clearing the baselines means that after a pause the first CPU and network readings
        // aren't averaged over the whole idle gap.
        _prevTotal = 0;
        _prevNetAt = default;
    }

    private void Sample()
    {
        double cpu = Current.Cpu;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            var total = kernel.Value + user.Value;
            // The first sample after Retain has no baseline, so CPU keeps its last value until the
            // next tick. Requiring total to grow also avoids dividing by zero when the counters
            // haven't moved.
            if (_prevTotal > 0 && total > _prevTotal)
                cpu = Math.Clamp(1.0 - (double)(idle.Value - _prevIdle) / (total - _prevTotal), 0, 1);
            _prevIdle = idle.Value;
            _prevTotal = total;
        }

        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref mem);

        // Disk is slow to query: at most every 30s.
        if (DateTime.UtcNow - _lastSlow > TimeSpan.FromSeconds(30))
        {
            // This is stamped before the query, so a failing drive query also waits 30 s instead
            // of retrying every tick.
            _lastSlow = DateTime.UtcNow;
            try
            {
                var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                var d = new DriveInfo(root);
                _diskFree = d.AvailableFreeSpace;
                // Used share counts all free space, while the free figure is what this user may
                // use. For example, 200 GB free of 500 GB gives 0.6.
                _diskUsed = 1.0 - (double)d.TotalFreeSpace / d.TotalSize;
            }
            catch (IOException) { }
        }

        double? battery = null; bool charging = false; int minutes = -1;
        // Windows uses BatteryFlag 128 for "no system battery" and a percent of 255 for "unknown".
        if (GetSystemPowerStatus(out var ps) && ps.BatteryFlag != 128 && ps.BatteryLifePercent <= 100)
        {
            battery = ps.BatteryLifePercent / 100.0;
            charging = (ps.BatteryFlag & 8) != 0;
            // BatteryLifeTime is in seconds, so 5400 becomes 90 minutes. -1 means unknown.
            minutes = ps.BatteryLifeTime > 0 ? ps.BatteryLifeTime / 60 : -1;
        }

        long rx = 0, tx = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                try { var s = nic.GetIPStatistics(); rx += s.BytesReceived; tx += s.BytesSent; }
                catch (NetworkInformationException) { }
            }

        double inRate = 0, outRate = 0;
        var now = DateTime.UtcNow;
        if (_prevNetAt != default)
        {
            var span = (now - _prevNetAt).TotalSeconds;
            if (span > 0)
            {
                // Counters can shrink when an interface drops out of the sum, so negative deltas
                // count as zero. For example, 5,000,000 to 5,300,000 bytes over 3 s gives 100,000
                // B/s.
                inRate = Math.Max(0, rx - _prevIn) / span;
                outRate = Math.Max(0, tx - _prevOut) / span;
            }
        }
        _prevIn = rx; _prevOut = tx; _prevNetAt = now;

        // Every history stays at 30 entries, one dropped and one appended per tick. That is about
        // 90 s at 3 s per tick.
        var history = Current.CpuHistory.Skip(1).Append(cpu).ToArray();
        // Tiny rates (keep-alive, NTP) round to 0 B/s and the rest to whole KB, so the
        // display doesn't flick between zero and non-zero every tick.
        var inDisp = inRate < 1024 ? 0.0 : Math.Round(inRate / 1024) * 1024;
        var outDisp = outRate < 1024 ? 0.0 : Math.Round(outRate / 1024) * 1024;
        // Rounded so the change test below compares the value as shown.
        double? gpu = _gpu?.Read() is { } g ? Math.Round(g, 2) : null;
        // Used memory is rounded to 10 MB steps so small churn doesn't count as a change below.
        var next = new Stats(Math.Round(cpu, 2), Math.Round((mem.ullTotalPhys - mem.ullAvailPhys) / 1e7) * 1e7,
            mem.ullTotalPhys, _diskUsed, _diskFree, battery, charging, minutes,
            inDisp, outDisp, history)
        {
            NetInHistory = Current.NetInHistory.Skip(1).Append(inDisp).ToArray(),
            NetOutHistory = Current.NetOutHistory.Skip(1).Append(outDisp).ToArray(),
            Gpu = gpu,
            GpuHistory = Current.GpuHistory.Skip(1).Append(gpu ?? 0).ToArray()
        };

        // Stats is a record holding arrays, so record equality always differs: compare the
        // shown values instead. Store always but notify only on a real change.
        var changed = next.Cpu != Current.Cpu || next.MemUsed != Current.MemUsed
            || next.Battery != Current.Battery || next.Charging != Current.Charging || next.BatteryMinutes != Current.BatteryMinutes
            || next.NetIn != Current.NetIn || next.NetOut != Current.NetOut
            || next.DiskUsed != Current.DiskUsed || next.Gpu != Current.Gpu;
        Current = next;
        if (changed) Updated?.Invoke();
    }

    public static string Bytes(double b, bool speed = false)
    {
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // Divides until under 1024 or at TB. For example, 1536 becomes "1.5 KB".
        for (; b >= 1024 && i < u.Length - 1; b /= 1024, i++) { }
        return $"{b:0.#} {u[i]}{(speed ? "/s" : "")}";
    }
}
