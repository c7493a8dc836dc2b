using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteDesktop.Host.Core.Local;

/// <summary>Satu alamat IPv4 milik sebuah adapter jaringan.</summary>
public sealed record InterfaceAddress(string Address, bool IsUp, bool IsLoopback, bool HasGateway);

/// <summary>Alamat yang ditampilkan (Primary, null bila tak ada) dan alamat lain mesin ini.</summary>
public sealed record LocalAddressChoice(string? Primary, IReadOnlyList<string> Others);

/// <summary>Alamat LAN mesin ini: untuk ditampilkan ke pengguna dan sebagai sumber broadcast discovery.</summary>
public static class LocalAddress
{
    public static IReadOnlyList<InterfaceAddress> ReadSystemInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(nic =>
            {
                var props = nic.GetIPProperties();
                bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                return props.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new InterfaceAddress(a.Address.ToString(), nic.OperationalStatus == OperationalStatus.Up,
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback, hasGateway));
            })
            .ToList();

    /// <summary>Alamat sumber IPv4 adapter yang menyala dan bukan loopback.</summary>
    public static IReadOnlyList<string> BroadcastSources(IEnumerable<InterfaceAddress> interfaces) =>
        interfaces.Where(i => i.IsUp && !i.IsLoopback).Select(i => i.Address).Distinct().ToList();

    /// <summary>Primary: yang paling mungkin dijangkau peer LAN, adapter bergateway lebih dulu.</summary>
    public static LocalAddressChoice Choose(IEnumerable<InterfaceAddress> interfaces)
    {
        var usable = interfaces.Where(i => i.IsUp && !i.IsLoopback).OrderByDescending(i => i.HasGateway)
            .Select(i => i.Address).Distinct().ToList();
        return new LocalAddressChoice(usable.FirstOrDefault(), usable.Skip(1).ToList());
    }
}
