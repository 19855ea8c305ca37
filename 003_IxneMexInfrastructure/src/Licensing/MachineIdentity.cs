using System.Runtime.InteropServices;
using IxneMex.Application.Licensing;

namespace IxneMex.Infrastructure.Licensing;

// Stable machine identity fed to MachineCode.From("<basis>|<volume serial>"). The OS install id
// (HKLM\...\Cryptography\MachineGuid) is the primary half, with the machine name as fallback;
// the system-volume serial is the second factor.
public static class MachineIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string root, System.Text.StringBuilder name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags,
        System.Text.StringBuilder fsName, int fsNameSize);

    public static string Current()
    {
        // Primary factor: the OS install id (HKLM\…\Cryptography\MachineGuid). Falls back to the
        // machine name on non-Windows or when the registry value can't be read.
        var basis = Environment.MachineName;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) basis = guid;
            }
            catch (Exception) { /* keep the machine-name fallback */ }
        }
        return MachineCode.From($"{basis}|{SystemVolumeSerial()}");
    }

    private static uint SystemVolumeSerial()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
                ? serial : 0;
        }
        catch (Exception) { return 0; }
    }
}
