namespace RemoteDesktop.Host.Core.Encode;

/// <summary>The encoder of a session, as HostRuntime drives it.</summary>
public interface IFrameEncoder : IAsyncDisposable
{
    void RequestKeyFrame();
    void SetOutputIndex(int index);
}
