namespace RemoteDesktop.Host.Core.Encode;

/// <summary>How FFmpeg is started: which program, encoder, screen (ddagrab's output_idx), fps and bitrate.</summary>
public sealed record EncoderSettings(string FfmpegPath, string Encoder, int OutputIndex, int Fps, int BitrateKbps);
