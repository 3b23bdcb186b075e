using System;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// Reads the transport-layer node map of an interface or of a device into the texts the
    /// controls show. A node that is absent, unavailable or unreadable gives "" (false for the
    /// filter-driver state); nothing here throws on a missing node.
    /// </summary>
    internal class DeviceInformation
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DeviceInformation));

        public DeviceInformation(INodeMap nodeMap)
            : this(nodeMap, true)
        {
        }

        /// <summary>
        /// With hasDevices false (an interface with no device attached) the Device* nodes are not
        /// read, because they describe the interface's selected device.
        /// </summary>
        public DeviceInformation(INodeMap nodeMap, bool hasDevices)
        {
            InterfaceDisplayName = ReadText(nodeMap, "InterfaceDisplayName");
            InterfaceType = ReadText(nodeMap, "InterfaceType");
            InterfaceID = ReadText(nodeMap, "InterfaceID");
            GevInterfaceIPAddress = ReadIPAddress(nodeMap, "GevInterfaceIPAddress");
            GevInterfaceSubnetMask = ReadIPAddress(nodeMap, "GevInterfaceSubnetMask");
            GevInterfaceMacAddress = ReadMacAddress(nodeMap, "GevInterfaceMACAddress");
            FilterDriverStatus = ReadFlag(nodeMap, "GevInterfaceFilterDriverStatus");

            if (!hasDevices)
            {
                return;
            }

            // DeviceID serves as the row serial. The control compares it with the decimal serial
            // of arrival/removal events (serialNumber.ToString()) and with the camera's serial
            // node, so the serial number node is preferred and the TL DeviceID is the fallback.
            DeviceID = ReadText(nodeMap, "DeviceSerialNumber");
            if (DeviceID.Length == 0)
            {
                DeviceID = ReadText(nodeMap, "DeviceID");
            }
            DeviceModelName = ReadText(nodeMap, "DeviceModelName");
            DeviceDisplayName = ReadText(nodeMap, "DeviceDisplayName");
            DeviceFirmwareVersion = ReadText(nodeMap, "DeviceVersion");
            DeviceTLType = ReadText(nodeMap, "DeviceType");
            GevDeviceIPAddress = ReadIPAddress(nodeMap, "GevDeviceIPAddress");
            GevDeviceSubnetMask = ReadIPAddress(nodeMap, "GevDeviceSubnetMask");
            GevDeviceMacAddress = ReadMacAddress(nodeMap, "GevDeviceMACAddress");
            DeviceInstanceId = ReadText(nodeMap, "DeviceInstanceId");
        }

        public string InterfaceDisplayName { get; private set; }

        /// <summary>
        /// Transport type of the interface, e.g. "GEV" or "USB3".
        /// </summary>
        public string InterfaceType { get; private set; }

        public string InterfaceID { get; private set; }

        public string GevInterfaceIPAddress { get; private set; }

        public string GevInterfaceSubnetMask { get; private set; }

        public string GevInterfaceMacAddress { get; private set; }

        public bool FilterDriverStatus { get; private set; }

        public string DeviceID { get; private set; } = "";

        public string DeviceModelName { get; private set; } = "";

        public string DeviceDisplayName { get; private set; } = "";

        public string DeviceFirmwareVersion { get; private set; } = "";

        /// <summary>
        /// Transport type of the device, e.g. "GEV".
        /// </summary>
        public string DeviceTLType { get; private set; } = "";

        public string GevDeviceIPAddress { get; private set; } = "";

        public string GevDeviceSubnetMask { get; private set; } = "";

        public string GevDeviceMacAddress { get; private set; } = "";

        /// <summary>
        /// Windows PnP instance id of the device, used by the driver switch.
        /// </summary>
        public string DeviceInstanceId { get; private set; } = "";

        private T GetReadableNode<T>(INodeMap nodeMap, string name) where T : class, INode
        {
            if (nodeMap == null)
            {
                return null;
            }
            try
            {
                T node = nodeMap.GetNode<T>(name);
                if (node != null && node.IsAvailable && node.IsReadable)
                {
                    return node;
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("Node {0} could not be read.", name), ex);
            }
            return null;
        }

        private string ReadText(INodeMap nodeMap, string name)
        {
            INode node = GetReadableNode<INode>(nodeMap, name);
            if (node == null)
            {
                return "";
            }
            try
            {
                IString text = node as IString;
                string value = text != null ? text.Value : node.ToString();
                return value ?? "";
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("Node {0} could not be read.", name), ex);
                return "";
            }
        }

        /// <summary>
        /// The node holds an IPv4 address with the first octet in the high byte.
        /// </summary>
        private string ReadIPAddress(INodeMap nodeMap, string name)
        {
            IInteger node = GetReadableNode<IInteger>(nodeMap, name);
            return node == null ? "" : UtilityClass.LongToIP(node.Value);
        }

        private string ReadMacAddress(INodeMap nodeMap, string name)
        {
            IInteger node = GetReadableNode<IInteger>(nodeMap, name);
            return node == null ? "" : UtilityClass.LongToMacAddressString(node.Value);
        }

        /// <summary>
        /// A boolean node, or an enumeration whose value reads "Enabled".
        /// </summary>
        private bool ReadFlag(INodeMap nodeMap, string name)
        {
            IBool flag = GetReadableNode<IBool>(nodeMap, name);
            if (flag != null)
            {
                return flag.Value;
            }
            string text = ReadText(nodeMap, name);
            return text.Equals("Enabled", StringComparison.OrdinalIgnoreCase);
        }
    }
}
