/*
 * Lets at most one reply per time window through for each client key. It records the time of the
 * last allowed reply per key, using an injected clock.
 */
using System;
using System.Collections.Concurrent;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>
/// Meloloskan paling banyak satu balasan per jendela waktu per klien.
/// </summary>
public sealed class ReplyThrottle
{
    private readonly TimeSpan _window;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _terakhir = new();

    public ReplyThrottle(TimeSpan window, Func<DateTimeOffset> clock)
    {
        _window = window;
        _clock = clock;
    }

    public bool TryAllow(string clientKey)
    {
        var now = _clock();
        var boleh = false;
        _terakhir.AddOrUpdate(
            clientKey,
            _ =>
            {
                boleh = true;
                return now;
            },
            (_, sebelumnya) =>
            {
                boleh = false; // pabrik yang kalah balapan bisa sudah menyetelnya
                // A denied call keeps the old stamp, so the window counts from the last allowed
                // reply. With a 5-second window, calls at 0, 3 and 6 seconds give allowed, denied,
                // allowed.
                if (now - sebelumnya < _window) return sebelumnya;
                boleh = true;
                return now;
            });
        return boleh;
    }
}
