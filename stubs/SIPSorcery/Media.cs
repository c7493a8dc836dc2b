// Stand-in for SIPSorceryMedia.Abstractions (SIPSorcery is not served here): only what
// WebRtcTransport names. The stand-in sends video as raw access units, so formats are kept, not used.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { H264 }

public class VideoFormat(VideoCodecsEnum codec, int formatId, int clockRate, string parameters)
{
    public VideoCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatId;
    public int ClockRate { get; } = clockRate;
    public string Parameters { get; } = parameters;
}
