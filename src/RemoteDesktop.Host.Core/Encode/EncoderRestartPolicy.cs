/*
 * Decides whether and how soon a stopped encoder restarts. The decision depends on whether the
 * stop was requested, whether the run produced output, and how many failures came just before it.
 */
namespace RemoteDesktop.Host.Core.Encode;

public static class EncoderRestartPolicy
{
    public static readonly TimeSpan[] FailureBackoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(8),
    ];

    public static RestartDecision Decide(bool wasDeliberate, bool producedFrames, int consecutiveFailures)
    {
        if (wasDeliberate)
        {
            return new RestartDecision(ShouldRetry: true, Delay: TimeSpan.Zero, NextConsecutiveFailures: 0);
        }

        if (producedFrames)
        {
            return new RestartDecision(ShouldRetry: true, Delay: FailureBackoff[0], NextConsecutiveFailures: 0);
        }

        var next = consecutiveFailures + 1;
        // With five backoff entries, a fifth straight failure (previous count 4) still waits 8 s,
        // while a sixth (previous count 5) gives up.
        if (next <= FailureBackoff.Length)
        {
            return new RestartDecision(ShouldRetry: true, Delay: FailureBackoff[next - 1], NextConsecutiveFailures: next);
        }

        return RestartDecision.GiveUp(next);
    }
}
