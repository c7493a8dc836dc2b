namespace RemoteDesktop.Protocol
{
    public sealed record AuthProof(string? Proof) : ControlMessage;
}
