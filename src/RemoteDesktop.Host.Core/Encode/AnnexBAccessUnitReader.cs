using System.Diagnostics;

namespace RemoteDesktop.Host.Core.Encode;

/// <summary>
/// Cuts FFmpeg's Annex B output into access units at the delimiters (NAL type 9) that
/// <c>aud=insert</c> puts before each one. An access unit holding an IDR slice (NAL type 5)
/// is a keyframe; each carries the 90 kHz time since the one before it.
/// </summary>
public sealed class AnnexBAccessUnitReader : IDisposable
{
    private const int AccessUnitDelimiter = 9;
    private const int IdrSlice = 5;

    private readonly MemoryStream _pending = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long? _lastTicks;
    private bool _inUnit;
    private int _scanFrom;

    /// <summary>Adds bytes; returns the access units they complete (the last one waits for the next delimiter).</summary>
    public IReadOnlyList<EncodedFrame> Append(ReadOnlySpan<byte> data)
    {
        _pending.Write(data);
        var bytes = _pending.GetBuffer().AsSpan(0, (int)_pending.Length);
        var units = new List<EncodedFrame>();
        var start = 0;
        for (var i = _scanFrom; i + 3 < bytes.Length; i++)
        {
            if (!IsStartCode(bytes, i) || (bytes[i + 3] & 0x1F) != AccessUnitDelimiter)
                continue;
            var at = i > 0 && bytes[i - 1] == 0 ? i - 1 : i; // four-byte start code
            if (_inUnit && at > start)
                units.Add(Frame(bytes[start..at]));
            _inUnit = true;
            start = at;
            i += 3;
        }

        // Before the first delimiter only a four-byte start code's worth is kept.
        var rest = (_inUnit ? bytes[start..] : bytes[Math.Max(0, bytes.Length - 4)..]).ToArray();
        _pending.SetLength(0);
        _pending.Write(rest);
        _scanFrom = Math.Max(rest.Length - 3, _inUnit ? 2 : 0);
        return units;
    }

    private EncodedFrame Frame(ReadOnlySpan<byte> unit)
    {
        var now = _clock.ElapsedTicks;
        var duration = _lastTicks is { } last ? (uint)((now - last) * 90_000 / Stopwatch.Frequency) : 0u;
        _lastTicks = now;
        var key = false;
        for (var i = 0; i + 3 < unit.Length && !key; i++)
            key = IsStartCode(unit, i) && (unit[i + 3] & 0x1F) == IdrSlice;
        return new EncodedFrame(unit.ToArray(), duration, key);
    }

    private static bool IsStartCode(ReadOnlySpan<byte> b, int i) => b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1;

    public void Dispose() => _pending.Dispose();
}
