// Stand-in for the USB driver-switch library: a plain library that lists the devices a caller
// (test or host program) registers with their current driver, and switches their drivers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpinSwitchLibrary
{
    /// <summary>
    /// The devices of the machine, as registered by a caller. No device is built in.
    /// </summary>
    public static class DeviceRegistry
    {
        /// <summary>
        /// Name of the camera SDK's own USB3 Vision driver. A device whose driver has another
        /// name uses a third-party driver.
        /// </summary>
        public const string SdkDriverName = "SDK USB3 Vision Camera Driver";

        /// <summary>
        /// The camera SDK's own driver package, the one a device can always be switched to.
        /// </summary>
        public static readonly DriverInfo SdkDriver = new DriverInfo(SdkDriverName, "Camera SDK", "1.0.0.0", "2026-01-01");

        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, DeviceElement> s_devices = new Dictionary<string, DeviceElement>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DriverInfo> s_originalDrivers = new Dictionary<string, DriverInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a device with its current driver and returns its element. A device registered
        /// again replaces the earlier entry.
        /// </summary>
        public static DeviceElement Register(string deviceName, string parentId, InterfaceType interfaceType, DriverInfo driver)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                throw new ArgumentException("A device needs a name.", nameof(deviceName));
            }
            if (driver == null)
            {
                throw new ArgumentNullException(nameof(driver));
            }

            DeviceElement element = new DeviceElement(new DeviceInfo(deviceName, parentId, interfaceType), driver);
            lock (s_lock)
            {
                s_devices[deviceName] = element;
                s_originalDrivers[deviceName] = driver;
            }
            return element;
        }

        public static void Unregister(string deviceName)
        {
            lock (s_lock)
            {
                s_devices.Remove(deviceName ?? "");
                s_originalDrivers.Remove(deviceName ?? "");
            }
        }

        /// <summary>
        /// The registered devices on the given bus.
        /// </summary>
        public static List<DeviceElement> GetDevices(InterfaceType interfaceType)
        {
            lock (s_lock)
            {
                return s_devices.Values.Where(e => e.device.InterfaceType == interfaceType).ToList();
            }
        }

        /// <summary>
        /// The registered device with this name (case-insensitive), or null.
        /// </summary>
        public static DeviceElement FindDevice(string deviceName)
        {
            lock (s_lock)
            {
                DeviceElement element;
                return s_devices.TryGetValue(deviceName ?? "", out element) ? element : null;
            }
        }

        /// <summary>
        /// Instance id of the device's parent adapter, or null when the device is not registered.
        /// </summary>
        public static string FindParentId(string deviceName)
        {
            DeviceElement element = FindDevice(deviceName);
            return element == null ? null : element.device.ParentId;
        }

        /// <summary>
        /// The drivers the device can use: the SDK's own driver and the driver it was registered
        /// with, if that is another one.
        /// </summary>
        public static List<DriverInfo> GetAvailableDrivers(string deviceName)
        {
            List<DriverInfo> drivers = new List<DriverInfo> { SdkDriver };
            lock (s_lock)
            {
                DriverInfo original;
                if (s_originalDrivers.TryGetValue(deviceName ?? "", out original) && original.Name != SdkDriverName)
                {
                    drivers.Add(original);
                }
            }
            return drivers;
        }

        /// <summary>
        /// Binds the device to the given driver, which must be one of its available drivers.
        /// </summary>
        public static void SwitchDriver(string deviceName, DriverInfo driver)
        {
            if (driver == null)
            {
                throw new ArgumentNullException(nameof(driver));
            }

            lock (s_lock)
            {
                DeviceElement element;
                if (!s_devices.TryGetValue(deviceName ?? "", out element))
                {
                    throw new InvalidOperationException(string.Format("Device \"{0}\" is not present.", deviceName));
                }
                DriverInfo available = GetAvailableDrivers(deviceName).FirstOrDefault(d => d.Name == driver.Name);
                if (available == null)
                {
                    throw new InvalidOperationException(string.Format("Driver \"{0}\" is not available for device \"{1}\".", driver.Name, deviceName));
                }
                element.driver = available;
            }
        }
    }
}
