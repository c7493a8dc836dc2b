using System.Diagnostics;

namespace RemoteDesktop.Host.Core.Encode;

/// <summary>Finds the first encoder of <see cref="FfmpegCommand.PreferenceOrder"/> that this FFmpeg can use.</summary>
public sealed class EncoderProbe
{
    /// <summary>null when none of them encodes a short test source.</summary>
    public async Task<string?> FindWorkingEncoderAsync(string ffmpegPath, CancellationToken ct)
    {
        foreach (var encoder in FfmpegCommand.PreferenceOrder)
        {
            if (await EncodesAsync(ffmpegPath, encoder, ct))
                return encoder;
        }
        return null;
    }

    private static async Task<bool> EncodesAsync(string ffmpegPath, string encoder, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpegPath,
            $"-hide_banner -loglevel error -nostdin -f lavfi -i testsrc2=size=640x360:rate=30 -frames:v 5 -pix_fmt yuv420p -c:v {encoder} -f null -")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        try
        {
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var errors = process.StandardError.ReadToEndAsync(ct);
            using var stop = ct.Register(() => process.Kill(entireProcessTree: true)); // a cancelled probe leaves no encoder behind
            await Task.WhenAll(output, errors, process.WaitForExitAsync(ct));
            return process.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // FFmpeg can't be started at that path: no encoder works.
            return false;
        }
    }
}
