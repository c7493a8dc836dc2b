// Stand-in for SIPSorceryMedia.Abstractions (SIPSorcery is not served here): only what
// WebRtcTransport names. The stand-in sends video as raw access units, so formats are taken and not used.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { H264 }

public class VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatId, int clockRate, string parameters) { }
}
