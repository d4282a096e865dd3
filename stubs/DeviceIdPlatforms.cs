// Stand-in for DeviceId's platform packages (DeviceId.Windows, DeviceId.Linux, DeviceId.Mac),
// which no registry serves: the OnWindows/OnLinux/OnMac builders with the members PCInfo calls.
// The Linux ones read this machine's own cpuinfo and board serial; the others ask the system's tools.
using System.Diagnostics;
using DeviceId.Components;

namespace DeviceId
{
    public static class PlatformDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> action)
        {
            if (OperatingSystem.IsWindows()) action(new WindowsDeviceIdBuilder(builder));
            return builder;
        }

        public static DeviceIdBuilder OnLinux(this DeviceIdBuilder builder, Action<LinuxDeviceIdBuilder> action)
        {
            if (OperatingSystem.IsLinux()) action(new LinuxDeviceIdBuilder(builder));
            return builder;
        }

        public static DeviceIdBuilder OnMac(this DeviceIdBuilder builder, Action<MacDeviceIdBuilder> action)
        {
            if (OperatingSystem.IsMacOS()) action(new MacDeviceIdBuilder(builder));
            return builder;
        }

        internal static string Run(string file, string args)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false });
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class WindowsDeviceIdBuilder(DeviceIdBuilder builder)
    {
        public WindowsDeviceIdBuilder AddProcessorId()
        {
            builder.AddComponent("ProcessorId", new DeviceIdComponent(() => PlatformDeviceIdBuilderExtensions.Run("wmic", "cpu get ProcessorId")));
            return this;
        }

        public WindowsDeviceIdBuilder AddMotherboardSerialNumber()
        {
            builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => PlatformDeviceIdBuilderExtensions.Run("wmic", "baseboard get SerialNumber")));
            return this;
        }
    }

    public class LinuxDeviceIdBuilder(DeviceIdBuilder builder)
    {
        public LinuxDeviceIdBuilder AddCpuInfo()
        {
            // "cpu MHz" changes from one reading to the next, so it is left out.
            builder.AddComponent("CPUInfo", new DeviceIdComponent(() => File.Exists("/proc/cpuinfo")
                ? string.Join("\n", File.ReadAllLines("/proc/cpuinfo").Where(l => !l.StartsWith("cpu MHz")).Distinct())
                : null));
            return this;
        }

        public LinuxDeviceIdBuilder AddMotherboardSerialNumber()
        {
            builder.AddComponent("MotherboardSerialNumber", new FileContentsDeviceIdComponent("/sys/class/dmi/id/board_serial", false));
            return this;
        }
    }

    public class MacDeviceIdBuilder(DeviceIdBuilder builder)
    {
        public MacDeviceIdBuilder AddSystemDriveSerialNumber()
        {
            builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() => PlatformDeviceIdBuilderExtensions.Run("diskutil", "info /")));
            return this;
        }

        public MacDeviceIdBuilder AddPlatformSerialNumber()
        {
            builder.AddComponent("PlatformSerialNumber", new DeviceIdComponent(() => PlatformDeviceIdBuilderExtensions.Run("ioreg", "-l -d 2 -c IOPlatformExpertDevice")));
            return this;
        }
    }
}
