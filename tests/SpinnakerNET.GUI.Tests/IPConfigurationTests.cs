/*
 * Checks the IP configuration controls against a camera built from two node maps: one holds the
 * current address, mask and gateway, and the shared _nodeMap holds the persistent-IP nodes that
 * applying a configuration writes. Each device test connects a MELREMEXDeviceControl, may edit the
 * address box, calls ApplyConfiguration, and then reads the persistent nodes back through
 * Persistent to see whether anything was written. The adapter test covers NetworkInterfaceControl
 * with a null adapter and with the machine's loopback interface.
 */
using System.Linq;
using System.Net.NetworkInformation;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.Forms;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class IPConfigurationTests
    {
        /// <summary>
        /// Kept as a field, apart from the camera, so tests can read what ApplyConfiguration wrote;
        /// every persistent value starts at 0 and the flag at false, so an unchanged value shows
        /// nothing was written.
        /// </summary>
        private readonly NodeMap _nodeMap = new NodeMap(new BoolNode("GevCurrentIPConfigurationPersistentIP", false),
                                                        new Integer("GevPersistentIPAddress", 0),
                                                        new Integer("GevPersistentSubnetMask", 0),
                                                        new Integer("GevPersistentDefaultGateway", 0));
        private readonly ManagedCamera _camera;

        public IPConfigurationTests()
        {
            _camera = new ManagedCamera(new NodeMap(new Integer("GevDeviceIPAddress", 0xC0A80105),
                                                    new Integer("GevDeviceSubnetMask", 0xFFFFFF00),
                                                    new Integer("GevDeviceGateway", 0xC0A80101)),
                                        _nodeMap);
        }

        /// <summary>
        /// Reads a persistent integer by name from _nodeMap, the map the control writes on apply.
        /// </summary>
        private long Persistent(string name)
        {
            return _nodeMap.GetNode<IInteger>(name).Value;
        }

        [Fact]
        public void DeviceControlShowsCameraAddress()
        {
            using (MELREMEXDeviceControl control = new MELREMEXDeviceControl())
            {
                control.Connect(_camera, false);

                Assert.Equal("192.168.1.5", control.AddressControl.IPAddressInString);
                Assert.Equal("255.255.255.0", control.SubnetMaskControl.IPAddressInString);
                Assert.Equal("192.168.1.1", control.GatewayControl.IPAddressInString);
            }
        }

        [Fact]
        public void DeviceControlAppliesValidAddressToPersistentNodes()
        {
            using (MELREMEXDeviceControl control = new MELREMEXDeviceControl())
            {
                control.Connect(_camera, false);
                control.AddressControl.IPAddressInString = "192.168.1.20";

                control.ApplyConfiguration();
                control.Disconnect();

                Assert.True(_nodeMap.GetNode<IBool>("GevCurrentIPConfigurationPersistentIP").Value);
                // 20 is 0x14, so the stored address is 0xC0A80114; mask and gateway are the device
                // values, unchanged.
                Assert.Equal(0xC0A80114, Persistent("GevPersistentIPAddress"));
                Assert.Equal(0xFFFFFF00, Persistent("GevPersistentSubnetMask"));
                Assert.Equal(0xC0A80101, Persistent("GevPersistentDefaultGateway"));
                // Disconnect leaves the camera uninitialized.
                Assert.False(_camera.IsInitialized());
            }
        }

        [Fact]
        public void DeviceControlRefusesGatewayOnOtherSubnet()
        {
            using (MELREMEXDeviceControl control = new MELREMEXDeviceControl())
            {
                control.Connect(_camera, false);
                control.AddressControl.IPAddressInString = "192.168.2.20";

                control.ApplyConfiguration();

                Assert.Contains("different subnet", control.StatusLabel.Text);
                Assert.False(_nodeMap.GetNode<IBool>("GevCurrentIPConfigurationPersistentIP").Value);
                Assert.Equal(0, Persistent("GevPersistentIPAddress"));
            }
        }

        [Fact]
        public void AdapterControlShowsNullAndLoopbackAdapters()
        {
            using (NetworkInterfaceControl control = new NetworkInterfaceControl())
            {
                control.SetAdapter(null);
                Assert.Equal("0.0.0.0", control.AddressControl.IPAddressInString);
                Assert.NotEqual(string.Empty, control.StatusLabel.Text);

                // First throws if the machine reports no loopback interface.
                NetworkInterface loopback = NetworkInterface.GetAllNetworkInterfaces()
                    .First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
                control.SetAdapter(loopback);
                Assert.Equal("127.0.0.1", control.AddressControl.IPAddressInString);
                Assert.Equal("255.0.0.0", control.SubnetMaskControl.IPAddressInString);
            }
        }
    }
}
