namespace RemoteDesktop.Protocol
{
    public sealed record AuthChallenge(string SaltBase64, int Iterations, string NonceBase64) : ControlMessage;
}
