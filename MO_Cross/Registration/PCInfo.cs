/*
 * Builds a device identifier string with the DeviceId builder from the machine name and OS
 * version, adding processor and motherboard serials on Windows, CPU info and motherboard serial on
 * Linux, and drive and platform serials on macOS.
 */
using DeviceId;
using System.Security.Cryptography;

namespace MO_Cross.Registration
{
    public static class PCInfo
    {
        public static string GetId()
        {
            var deviceId = new DeviceIdBuilder()
    .AddMachineName()
    .AddOsVersion()
    .OnWindows(windows => windows
        .AddProcessorId()
        .AddMotherboardSerialNumber())
    .OnLinux(linux => linux
        .AddCpuInfo()
        .AddMotherboardSerialNumber())
    .OnMac(mac => mac
        .AddSystemDriveSerialNumber()
        .AddPlatformSerialNumber())
    .ToString();
            return deviceId;
        }
    }
}
