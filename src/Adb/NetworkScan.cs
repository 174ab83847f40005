using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HotelTvProvisioner.Adb;

/// <summary>A TV found at an ip:port, with what it says about itself.</summary>
public sealed record DiscoveredDevice(string IpPort, string Manufacturer, string Model, string AndroidVersion)
{
    public string DisplayLabel => $"{Manufacturer} {Model} ({IpPort})";
}

public static class NetworkScan
{
    /// <summary>
    /// The first three octets ("192.168.1") of each up, non-loopback IPv4 address of this machine.
    /// </summary>
    public static IEnumerable<string> GetLocalIPv4Subnets() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => string.Join('.', a.Address.ToString().Split('.').Take(3)))
            .Distinct()
            .ToList();

    /// <summary>
    /// Connects to one TV (port 5555 when none is given) and reads what it is. On failure the
    /// connect's advice is reported and null returned; on success adb.Target is set to the TV.
    /// </summary>
    public static async Task<DiscoveredDevice?> ProbeAsync(AdbClient adb, string ipOrIpPort, IProgress<string>? progress, CancellationToken ct = default)
    {
        var ipPort = ipOrIpPort.Contains(':') ? ipOrIpPort : ipOrIpPort + ":5555";
        progress?.Report($"Connecting to {ipPort}…");
        var link = await adb.ConnectWithDetailAsync(ipPort, 3, ct);
        if (!link.Success)
        {
            progress?.Report(link.InstallerAdvice);
            return null;
        }

        adb.Target = ipPort;
        async Task<string> Prop(string name) => (await adb.ShellAsync("getprop " + name, ct)).Stdout.Trim();
        return new DiscoveredDevice(ipPort,
            await Prop("ro.product.manufacturer"), await Prop("ro.product.model"), await Prop("ro.build.version.release"));
    }
}
