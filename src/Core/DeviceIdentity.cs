using System.Linq;
using System.Net.NetworkInformation;

namespace POS.Core.Licensing;

public static class DeviceIdentity
{
    /// <summary>
    /// MAC address of the first working non-loopback network interface, or empty text when there
    /// is none.
    /// </summary>
    public static string Mac()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up
                        && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(x => x.GetPhysicalAddress().ToString())
            .FirstOrDefault(x => x.Length > 0) ?? "";
    }
}
