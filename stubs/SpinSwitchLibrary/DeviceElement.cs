// Stand-in for the USB driver-switch library: a plain library that lists the devices a caller
// (test or host program) registers with their current driver, and switches their drivers.
namespace SpinSwitchLibrary
{
    /// <summary>
    /// The device part of a <see cref="DeviceElement"/>.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string name, string parentId, InterfaceType interfaceType)
        {
            Name = name ?? "";
            ParentId = parentId ?? "";
            InterfaceType = interfaceType;
        }

        /// <summary>
        /// The device key: its device instance id.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Instance id of the adapter (controller) the device is attached to; "" when unknown.
        /// </summary>
        public string ParentId { get; }

        public InterfaceType InterfaceType { get; }
    }

    /// <summary>
    /// The driver part of a <see cref="DeviceElement"/>.
    /// </summary>
    public class DriverInfo
    {
        public DriverInfo(string name, string provider, string version, string date)
        {
            Name = name ?? "";
            Provider = provider ?? "";
            Version = version ?? "";
            Date = date ?? "";
        }

        public string Name { get; }

        public string Provider { get; }

        public string Version { get; }

        public string Date { get; }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2})", Name, Provider, Version);
        }
    }

    /// <summary>
    /// A registered device and the driver it currently uses. The registry keeps one element per
    /// device and changes its driver part when the driver is switched.
    /// </summary>
    public class DeviceElement
    {
        public DeviceElement(DeviceInfo device, DriverInfo driver)
        {
            this.device = device;
            this.driver = driver;
        }

        public DeviceInfo device { get; }

        public DriverInfo driver { get; internal set; }

        public override string ToString()
        {
            return device.Name;
        }
    }
}
