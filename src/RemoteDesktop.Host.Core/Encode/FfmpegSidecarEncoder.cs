/*
 * Runs FFmpeg as a child process and turns its standard output into a stream of H.264 access
 * units. The first ReadFramesAsync call starts a background loop. That loop launches FFmpeg,
 * splits its output into units through AnnexBAccessUnitReader into a bounded channel, and
 * relaunches after each exit as EncoderRestartPolicy decides. Keyframe, bitrate and output changes
 * kill the running process under a shared lock and flag the exit as deliberate, so the next launch
 * comes without delay and uses the current settings. Giving up or an unexpected loop error raises
 * Faulted and completes the channel.
 */
using System.Text;
using System.Threading.Channels;

namespace RemoteDesktop.Host.Core.Encode;

public sealed class FfmpegSidecarEncoder : IFrameEncoder, IAsyncDisposable
{
    private static readonly TimeSpan KeyFrameRestartCooldown = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Holds up to 120 frames; when the consumer lags, the oldest frame is dropped, so writes never
    /// wait on a full channel.
    /// </summary>
    private readonly Channel<EncodedFrame> _frames = Channel.CreateBounded<EncodedFrame>(
        new BoundedChannelOptions(120)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });

    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Taken by the setters, lazy startup, process registration and disposal around shared process
    /// and settings state.
    /// </summary>
    private readonly object _gate = new();

    private EncoderSettings _settings;
    /// <summary>
    /// MinValue lets the first keyframe request always pass the cooldown.
    /// </summary>
    private DateTimeOffset _lastRestart = DateTimeOffset.MinValue;
    private System.Diagnostics.Process? _process;
    /// <summary>
    /// Set by a setter before it kills FFmpeg and read when that run ends, so Decide restarts with
    /// no delay and a reset failure count. It is cleared once a new process registers with
    /// unchanged settings.
    /// </summary>
    private bool _deliberateRestartRequested;
    private CancellationTokenSource? _lifetimeCts;
    private Task? _restartLoopTask;

    /// <summary>
    /// Fires at most once, when the encoder gives up restarting FFmpeg or its restart loop fails.
    /// </summary>
    public event Action<string>? Faulted;

    public FfmpegSidecarEncoder(EncoderSettings settings, Func<DateTimeOffset>? clock = null)
    {
        _settings = settings;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async IAsyncEnumerable<EncodedFrame> ReadFramesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        lock (_gate)
        {
            // The ??= under the lock means only the first call creates the linked token and the
            // loop, and that first caller's token bounds the loop's lifetime.
            _lifetimeCts ??= CancellationTokenSource.CreateLinkedTokenSource(ct);
            _restartLoopTask ??= Task.Run(() => RunWithRestartsAsync(_lifetimeCts.Token));
        }

        // Enumeration ends when the loop completes the channel or when ct is cancelled.
        await foreach (var frame in _frames.Reader.ReadAllAsync(ct))
        {
            yield return frame;
        }
    }

    public void RequestKeyFrame()
    {
        lock (_gate)
        {
            // A keyframe is forced by restarting FFmpeg; the cooldown keeps repeated
            // requests from restarting it continuously.
            var now = _clock();
            // For example, requests at t=0 s and t=3 s cause one restart, and a further request at
            // t=5 s restarts again.
            if (now - _lastRestart < KeyFrameRestartCooldown)
            {
                return;
            }

            _lastRestart = now;
            _deliberateRestartRequested = true;
            TryKillCurrentProcess();
        }
    }

    /// <summary>Changes the target bitrate by restarting FFmpeg with the new settings.</summary>
    public void SetBitrate(int kbps)
    {
        lock (_gate)
        {
            if (kbps == _settings.BitrateKbps)
            {
                return;
            }

            // The new value is stored before the kill, so the next RunOnceAsync builds its
            // arguments from it.
            _settings = _settings with { BitrateKbps = kbps };
            _deliberateRestartRequested = true;
            TryKillCurrentProcess();
        }
    }

    /// <summary>Switches the captured screen by restarting FFmpeg on that output.</summary>
    public void SetOutputIndex(int index)
    {
        lock (_gate)
        {
            if (index == _settings.OutputIndex)
            {
                return;
            }

            _settings = _settings with { OutputIndex = index };
            _deliberateRestartRequested = true;
            TryKillCurrentProcess();
        }
    }

    /// <summary>
    /// Own the FFmpeg process for the whole session. An exit restarts it with backoff;
    /// only repeated failure before any output faults the stream.
    /// </summary>
    private async Task RunWithRestartsAsync(CancellationToken ct)
    {
        var consecutiveFailures = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var outcome = await RunOnceAsync(ct);

                // A cancelled run returns normally instead of throwing, so it is checked here to
                // keep the kill from counting as a failure.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                var decision = EncoderRestartPolicy.Decide(outcome.WasDeliberate, outcome.ProducedFrames, consecutiveFailures);
                // The policy returns the new count: zero after a deliberate or productive run,
                // otherwise one more.
                consecutiveFailures = decision.NextConsecutiveFailures;

                if (!decision.ShouldRetry)
                {
                    var reason = string.IsNullOrWhiteSpace(outcome.StdErr)
                        ? "Encoder berhenti berulang kali tanpa pesan error."
                        : "Encoder gagal berulang kali. Pesan terakhir dari FFmpeg: " + outcome.StdErr.Trim();
                    Faulted?.Invoke(reason);
                    break;
                }

                if (decision.Delay > TimeSpan.Zero)
                {
                    // Cancellation during the delay throws OperationCanceledException, which is
                    // caught below and ends the loop quietly.
                    await Task.Delay(decision.Delay, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Empty-message exceptions would lose the type/stack; always capture both.
            Console.Error.WriteLine($"Encoder loop berhenti tak terduga: {ex}");
            Faulted?.Invoke("Encoder loop berhenti tak terduga: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Completing the writer on every exit path ends consumers' ReadFramesAsync
            // enumeration.
            _frames.Writer.TryComplete();
        }
    }

    private async Task<RunOutcome> RunOnceAsync(CancellationToken ct)
    {
        // The snapshot keeps the arguments and the later equality check on the same settings.
        var settings = _settings;
        var args = FfmpegCommand.BuildArguments(settings);

        var psi = new System.Diagnostics.ProcessStartInfo(settings.FfmpegPath, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

        using var process = new System.Diagnostics.Process { StartInfo = psi };
        var stderr = new List<string>();

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // A launch failure counts as an unproductive, non-deliberate run, so repeated failures
            // walk the backoff and then fault.
            return new RunOutcome(ProducedFrames: false, WasDeliberate: false, StdErr: "ffmpeg tidak dapat dijalankan: " + ex.Message);
        }

        lock (_gate)
        {
            _process = process;
            // If a setter changed _settings between the snapshot and registration, it found no
            // process to kill. This run is then killed at once and the flag stays set, so the loop
            // relaunches with the new settings.
            if (_settings == settings)
                _deliberateRestartRequested = false;
            else
                TryKillCurrentProcess(); // settings changed before this launch was registered: restart with them
        }

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (stderr)
                {
                    // Keeps at most the first 50 stderr lines, which become the fault message; the
                    // lock is needed because the handler runs on another thread.
                    if (stderr.Count < 50)
                    {
                        stderr.Add(e.Data);
                    }
                }
            }
        };
        process.BeginErrorReadLine();

        // Killing the process on cancel ends a blocked read with a clean EOF.
        await using var ctRegistration = ct.Register(() =>
        {
            // InvalidOperationException from a process that can no longer be queried or killed is
            // swallowed.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        });

        var produced = false;

        try
        {
            using var reader = new AnnexBAccessUnitReader();
            var buffer = new byte[64 * 1024];
            var stream = process.StandardOutput.BaseStream;

            while (true)
            {
                // A zero-byte read is end of stream, meaning FFmpeg closed its output.
                var read = await stream.ReadAsync(buffer.AsMemory(), ct);
                if (read == 0)
                {
                    break;
                }

                // A chunk may yield zero or several access units, since read boundaries need not
                // match unit boundaries.
                foreach (var au in reader.Append(buffer.AsSpan(0, read)))
                {
                    await _frames.Writer.WriteAsync(au, ct);
                    // A single written unit marks the run as productive, which makes the policy
                    // reset the failure count.
                    produced = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            // Waiting after end of stream lets the exit finish before the process is unregistered
            // and disposed.
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }

        lock (_gate)
        {
            // Cleared so setters find nothing to kill until the next launch registers a process.
            _process = null;
        }

        string stderrText;
        lock (stderr)
        {
            stderrText = string.Join(Environment.NewLine, stderr);
        }

        // The flag read here tells the policy whether a setter asked for this exit.
        return new RunOutcome(ProducedFrames: produced, WasDeliberate: _deliberateRestartRequested, StdErr: stderrText);
    }

    private void TryKillCurrentProcess()
    {
        // Every caller holds _gate, so _process cannot be swapped during the kill.
        var p = _process;
        if (p is null)
        {
            return;
        }

        try
        {
            if (!p.HasExited)
            {
                p.Kill(entireProcessTree: true);
                // Wait so the caller can safely launch or tear down a replacement process.
                p.WaitForExit(milliseconds: 5_000);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;

        lock (_gate)
        {
            // Deliberately not counted as a restart request.
            loop = _restartLoopTask;
            // Cancelling the linked token stops the loop and, through the registration in
            // RunOnceAsync, kills FFmpeg; the direct kill then waits up to 5 s for the exit.
            _lifetimeCts?.Cancel();
            TryKillCurrentProcess();
        }

        if (loop is not null)
        {
            // Awaiting the loop lets its finally block complete the channel before the token
            // source is disposed.
            try { await loop; } catch (OperationCanceledException) { }
        }

        _lifetimeCts?.Dispose();

        // Completes the channel even when no reader ever started the loop; TryComplete tolerates a
        // second completion.
        _frames.Writer.TryComplete();
    }

    /// <summary>
    /// The result of one FFmpeg run, fed to EncoderRestartPolicy.Decide; StdErr becomes the fault
    /// message when the policy gives up.
    /// </summary>
    private readonly record struct RunOutcome(bool ProducedFrames, bool WasDeliberate, string StdErr);
}

/// <summary>
/// Carries one access unit as Annex B bytes, together with a duration in RTP timestamp units and a
/// keyframe flag.
/// </summary>
public readonly record struct EncodedFrame(byte[] AnnexB, uint DurationRtpUnits, bool IsKeyFrame);
