using RemoteDesktop.Host.Core.Encode;

namespace RemoteDesktop.Host.Core.Tests;

public class EncoderTests
{
    [Fact]
    public async Task Probe_finds_libx264_through_the_ffmpeg_stand_in()
    {
        Assert.Equal("libx264", await new EncoderProbe().FindWorkingEncoderAsync(TestPaths.Ffmpeg, CancellationToken.None));
        Assert.Null(await new EncoderProbe().FindWorkingEncoderAsync("/tidak/ada/ffmpeg", CancellationToken.None));
    }

    [Fact]
    public async Task Sidecar_yields_access_units_starting_with_a_keyframe()
    {
        await using var encoder = new FfmpegSidecarEncoder(new EncoderSettings(TestPaths.Ffmpeg, "libx264", 0, 30, 2000));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var frames = new List<EncodedFrame>();
        await foreach (var frame in encoder.ReadFramesAsync(cts.Token))
        {
            frames.Add(frame);
            if (frames.Count == 10)
                break;
        }

        Assert.True(frames[0].IsKeyFrame);
        Assert.DoesNotContain(frames.Skip(1), f => f.IsKeyFrame);
        Assert.All(frames, f => Assert.Equal([0, 0, 0, 1, 9], f.AnnexB[..5]));
        Assert.InRange(frames[^1].DurationRtpUnits, 1u, 90_000u);
    }

    [Fact]
    public void Access_units_are_cut_at_delimiters_across_reads()
    {
        byte[] stream = [0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x65, 1, 2, 0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x41, 3, 0, 0, 1, 9, 0xF0];
        using var reader = new AnnexBAccessUnitReader();
        var units = Enumerable.Range(0, stream.Length).SelectMany(i => reader.Append(stream.AsSpan(i, 1))).ToList();

        Assert.Equal(2, units.Count);
        Assert.Equal(stream[..12], units[0].AnnexB);
        Assert.True(units[0].IsKeyFrame);
        Assert.Equal(stream[12..23], units[1].AnnexB);
        Assert.False(units[1].IsKeyFrame);
    }

    [Fact]
    public void Restart_policy_backs_off_then_gives_up()
    {
        Assert.Equal(new RestartDecision(true, TimeSpan.Zero, 0), EncoderRestartPolicy.Decide(true, false, 3));
        Assert.Equal(new RestartDecision(true, TimeSpan.FromSeconds(1), 0), EncoderRestartPolicy.Decide(false, true, 3));
        Assert.Equal(new RestartDecision(true, TimeSpan.FromSeconds(4), 3), EncoderRestartPolicy.Decide(false, false, 2));
        Assert.Equal(RestartDecision.GiveUp(6), EncoderRestartPolicy.Decide(false, false, 5));
        Assert.False(RestartDecision.GiveUp(6).ShouldRetry);
    }
}
