// Stand-in for SIPSorcery.Sys.PortRange (SIPSorcery is not served here): WebRtcTransport names
// the type in an alias and uses none of its members; the stand-in's port comes from the OS.
namespace SIPSorcery.Sys;

public class PortRange;
