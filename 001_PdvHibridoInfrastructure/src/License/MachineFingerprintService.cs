using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using PdvHibrido.Core.License;

namespace PdvHibrido.Infrastructure.License;

/// <summary>
/// Identifies this computer for licensing and password recovery. The fingerprint is a SHA-256 of
/// the operating system's machine id and the system disk serial, so it survives renaming the
/// computer or swapping network adapters. Collected once per process.
/// </summary>
public sealed class MachineFingerprintService
{
    private readonly Lazy<MachineInfo> _info = new(Build);

    public MachineInfo Collect() => _info.Value;

    private static MachineInfo Build()
    {
        var hostname = Environment.MachineName;
        var mac = ReadMac();
        var disk = ReadDiskSerial();
        var machineId = ReadMachineId();

        // Without a machine id the host name and MAC are the only stable parts left.
        var source = string.IsNullOrWhiteSpace(machineId)
            ? $"host|{hostname}|{mac}|{disk}"
            : $"id|{machineId}|{disk}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToLowerInvariant()));

        return new MachineInfo
        {
            Fingerprint = Convert.ToHexString(hash).ToLowerInvariant(),
            Hostname = hostname,
            DiskSerial = disk,
            Mac = mac
        };
    }

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return (key?.GetValue("MachineGuid") as string)?.Trim();
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                        return id;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }

    /// <summary>Primeira placa de rede física ativa (ignora loopback e túneis), em hexadecimal.</summary>
    private static string? ReadMac()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
                .ThenBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0 && a.Any(c => c != '0'));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>Número de série do volume do sistema (Windows); null nos outros sistemas.</summary>
    private static string? ReadDiskSerial()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return GetVolumeInformationW(root, null, 0, out var serial, out _, out _, null, 0)
            ? serial.ToString("X8")
            : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder? volumeNameBuffer,
        int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);
}
