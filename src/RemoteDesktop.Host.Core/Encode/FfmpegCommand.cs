/*
 * Builds the FFmpeg command line that captures a display with the ddagrab filter and writes raw
 * H.264 to standard output. It supports one of four encoder names. The branches differ only in
 * hardware device setup, pixel-format path and encoder tuning. All branches share the same
 * baseline-profile, bitrate, GOP and no-B-frame tail.
 */
namespace RemoteDesktop.Host.Core.Encode;

public static class FfmpegCommand
{
    public static readonly string[] PreferenceOrder =
    [
        "h264_nvenc",
        "h264_qsv",
        "h264_amf",
        "libx264",
    ];

    public static bool IsSoftwareFallback(string encoder) => encoder == "libx264";

    public static string BuildArguments(EncoderSettings s)
    {
        // The keyframe interval is two seconds of frames; for example, 30 fps gives -g 60.
        var gop = s.Fps * 2;
        var source = $"ddagrab=output_idx={s.OutputIndex}:framerate={s.Fps}";

        var outputArgs =
            $"-profile:v baseline " +
            $"-b:v {s.BitrateKbps}k -g {gop} -bf 0 " +
            $"-bsf:v h264_metadata=aud=insert " +
            $"-f h264 -";

        // An encoder name outside the four listed throws ArgumentOutOfRangeException instead of
        // producing a command.
        return s.Encoder switch
        {
            "h264_nvenc" => $"-hide_banner -loglevel error -nostdin -f lavfi -i \"{source}\" " +
                $"-c:v h264_nvenc -preset p1 -tune ull -rc cbr {outputArgs}",

            "h264_qsv" => $"-hide_banner -loglevel error -nostdin -init_hw_device d3d11va=dx -init_hw_device qsv=qs@dx -filter_hw_device dx -f lavfi -i \"{source},hwmap=derive_device=qsv,format=qsv\" " +
                $"-c:v h264_qsv -preset veryfast {outputArgs}",

            "h264_amf" => $"-hide_banner -loglevel error -nostdin -f lavfi -i \"{source},hwdownload,format=bgra,format=nv12\" " +
                $"-c:v h264_amf -usage ultralowlatency -quality speed {outputArgs}",

            "libx264" => $"-hide_banner -loglevel error -nostdin -f lavfi -i \"{source},hwdownload,format=bgra,scale=-2:720,format=nv12\" " +
                $"-c:v libx264 -preset ultrafast -tune zerolatency {outputArgs}",

            _ => throw new ArgumentOutOfRangeException(nameof(s), s.Encoder, "Encoder tidak dikenal."),
        };
    }
}
