using System.Net.NetworkInformation;

namespace LandeRia.Wpf;

/// <summary>
/// What this PC is, for the login request (DesktopLoginRequest.Device).
/// </summary>
public static class DeviceFactsCollector
{
    /// <summary>
    /// この PC の事実を集める：動いている有線・無線の口の MAC アドレス（最初の 1 つ）、
    /// Windows の機械の番号（MachineGuid）、OS の版。読めない項目は空にし、例外は出さない。
    /// </summary>
    public static DeviceFacts Collect() => new(MacAddress(), WindowsId(), Environment.OSVersion.VersionString);

    private static string MacAddress()
    {
        try
        {
            // Loopback and tunnel interfaces are skipped, and an interface that is up comes before
            // one that is down.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => (Up: n.OperationalStatus == OperationalStatus.Up, Bytes: n.GetPhysicalAddress().GetAddressBytes()))
                .Where(n => n.Bytes.Length == 6)
                .OrderByDescending(n => n.Up)
                .FirstOrDefault();
            return nic.Bytes is null ? "" : string.Join("-", nic.Bytes.Select(b => b.ToString("X2")));
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            return "";
        }
    }

    private static string WindowsId()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "";
        }
    }
}
