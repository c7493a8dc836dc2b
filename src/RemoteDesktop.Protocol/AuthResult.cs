namespace RemoteDesktop.Protocol
{
    public sealed record AuthResult(bool Ok, string? Reason, int RemainingAttempts = 0) : ControlMessage;
}
