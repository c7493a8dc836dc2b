namespace RemoteDesktop.Host.Core.Transport;

/// <summary>
/// Hitung frame/bitrate antar-pemanggilan; Interlocked karena Record berada di thread ffmpeg.
/// </summary>
public sealed class ThroughputMeter
{
    private long _frames;
    private long _bytes;
    private DateTimeOffset _windowStart;

    public ThroughputMeter(DateTimeOffset start) => _windowStart = start;

    public void Record(int bytes)
    {
        Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _bytes, bytes);
    }

    public readonly record struct SampleResult(double Fps, double Mbps);

    /// <summary>null bila belum ada waktu berlalu sejak pengukuran terakhir — pemanggil mempertahankan nilai lama.</summary>
    public SampleResult? Sample(DateTimeOffset now)
    {
        double seconds = (now - _windowStart).TotalSeconds;
        // Returning here leaves the counters untouched, so frames keep accumulating into the next
        // sample.
        if (seconds <= 0)
            return null;

        long frames = Interlocked.Exchange(ref _frames, 0);
        long bytes = Interlocked.Exchange(ref _bytes, 0);
        _windowStart = now;
        // For example, 90 frames and 3,000,000 bytes over 3 s give 30 fps and 8 Mbps.
        return new SampleResult(frames / seconds, bytes * 8 / 1_000_000.0 / seconds);
    }
}
