using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaPlayer.Shared.Components.Security
{
    /// <summary>
    /// Values that identify this machine. Each is empty text when it can't be read.
    /// </summary>
    public static class MachineInfo
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// The serial of the volume with the given drive letter, such as "C", as 8 hex digits.
        /// </summary>
        public static string GetVolumeSerial(string drive)
        {
            try
            {
                if (GetVolumeInformation(drive + @":\", null, 0, out var serial, out _, out _, null, 0))
                {
                    return serial.ToString("X8");
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        public static string GetCpuId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (var processor in searcher.Get())
                    {
                        return processor["ProcessorId"]?.ToString() ?? "";
                    }
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// The address of the first network interface that is not a loopback or tunnel one.
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
                    .FirstOrDefault();

                return networkInterface?.GetPhysicalAddress().ToString() ?? "";
            }
            catch (Exception)
            {
            }

            return "";
        }
    }
}
