// Plain stand-in for Rssdp (UPnP/SSDP discovery), written for Final Days from the game's calls: the shapes
// of a discovered device and its description (devices, embedded devices, services) that the UPnP service
// reads. Since the locator finds nothing, none of these is ever filled in by this library.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Rssdp
{
    public sealed class DeviceAvailableEventArgs : EventArgs
    {
        public DiscoveredSsdpDevice DiscoveredDevice { get; }

        public bool IsNewlyDiscovered { get; }

        public DeviceAvailableEventArgs(DiscoveredSsdpDevice discoveredDevice, bool isNewlyDiscovered)
        {
            DiscoveredDevice = discoveredDevice;
            IsNewlyDiscovered = isNewlyDiscovered;
        }
    }

    public sealed class DiscoveredSsdpDevice
    {
        public string Usn { get; set; }

        public Uri DescriptionLocation { get; set; }

        // No description is fetched: the stand-in never reaches a device to ask.
        public Task<SsdpDevice> GetDeviceInfo()
        {
            return Task.FromException<SsdpDevice>(
                new NotSupportedException("UPnP device descriptions are not available in this build."));
        }
    }

    public abstract class SsdpDevice
    {
        public string Uuid { get; set; }

        public string FriendlyName { get; set; }

        public string ModelDescription { get; set; }

        public string DeviceType { get; set; }

        public int DeviceVersion { get; set; }

        public IEnumerable<SsdpEmbeddedDevice> Devices { get; } = new List<SsdpEmbeddedDevice>();

        public IEnumerable<SsdpService> Services { get; } = new List<SsdpService>();
    }

    public class SsdpRootDevice : SsdpDevice
    {
        public Uri Location { get; set; }
    }

    public class SsdpEmbeddedDevice : SsdpDevice
    {
    }

    public class SsdpService
    {
        public string ServiceType { get; set; }

        public int ServiceVersion { get; set; }

        public string FullServiceType { get; set; }

        public Uri ControlUrl { get; set; }
    }
}
