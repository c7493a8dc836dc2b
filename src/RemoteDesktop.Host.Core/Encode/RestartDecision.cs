namespace RemoteDesktop.Host.Core.Encode;

/// <summary>What to do after FFmpeg exits: whether to start it again, after how long, and the failure count to carry.</summary>
public sealed record RestartDecision(bool ShouldRetry, TimeSpan Delay, int NextConsecutiveFailures)
{
    public static RestartDecision GiveUp(int next) => new(false, TimeSpan.Zero, next);
}
