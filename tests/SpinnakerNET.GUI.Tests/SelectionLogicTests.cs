/*
 * Tests the camera-selection model: DeviceRecord trees and flags, DeviceInformation read from
 * interface and transport-layer node maps, DevicePropertyList, InterfaceEventListener and
 * FirmwareUpdateHelper. GigEInterfaceMap and GigECamera build node maps holding the nodes those
 * classes read, and AddCamera turns a camera into a child record of an adapter. DeviceRecord
 * numbers devices through a shared counter, so the tree test resets it before building.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.EventListener;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class SelectionLogicTests
    {
        private static NodeMap GigEInterfaceMap()
        {
            return new NodeMap(
                new StringNode("InterfaceDisplayName", "GigE NIC"),
                new Enumeration("InterfaceType", new EnumEntry("GEV", 0), new EnumEntry("USB3", 1)),
                new StringNode("InterfaceID", "GEV_001A2B3C4D5E"),
                new Integer("GevInterfaceIPAddress", 0xC0A80101),
                new Integer("GevInterfaceSubnetMask", 0xFFFFFF00),
                new Integer("GevInterfaceMACAddress", 0x001A2B3C4D5E),
                new BoolNode("GevInterfaceFilterDriverStatus", true));
        }

        /// <summary>
        /// The access mode is set on the camera; the tree test shows ReadOnly gives NoCCP and
        /// IsBad, while NoAccess alone does not give NoCCP.
        /// </summary>
        private static ManagedCamera GigECamera(string serial, long ip, AccessMode accessMode)
        {
            NodeMap tl = new NodeMap(
                new StringNode("DeviceID", "GEV_" + serial),
                new StringNode("DeviceSerialNumber", serial),
                new StringNode("DeviceModelName", "Cam " + serial),
                new StringNode("DeviceVersion", "1.2.3"),
                new Enumeration("DeviceType", new EnumEntry("GEV", 0)),
                new Integer("GevDeviceIPAddress", ip),
                new Integer("GevDeviceSubnetMask", 0xFFFFFF00),
                new Integer("GevDeviceMACAddress", 0x001A2B3C4D01));
            return new ManagedCamera(tl, new NodeMap()) { AccessMode = accessMode };
        }

        // Builds the tree the way the scan does: adapter from the interface map, one record per
        // camera from its TL device map, BadSubnet from the access mode (filter driver on).
        private static DeviceRecord AddCamera(DeviceRecord adapter, IManagedCamera camera)
        {
            DeviceInformation info = new DeviceInformation(camera.GetTLDeviceNodeMap());
            DeviceRecord device = new DeviceRecord(info.DeviceModelName, info.DeviceID, "", false, adapter);
            // Lowercased before comparison, so the "GEV" entry counts as a GigE camera.
            device.IsGigECamera = info.DeviceTLType.ToLower() == "gev";
            device.IPAddress = info.GevDeviceIPAddress;
            device.CameraObject = camera;
            return device;
        }

        [Fact]
        public void TreeOfGigEInterfaceGivesRecordsAndFlags()
        {
            // Reset so the first camera record gets index 0.
            DeviceRecord.ResetDeviceCount();
            DeviceRecord root = new DeviceRecord("System", "", "", true, null);
            DeviceRecord system = new DeviceRecord("System", "", "", false, root) { IsSystem = true };
            DeviceInformation ifaceInfo = new DeviceInformation(GigEInterfaceMap(), true);
            DeviceRecord adapter = new DeviceRecord(ifaceInfo.InterfaceDisplayName, "", "", true, system);
            adapter.IsGigE = ifaceInfo.InterfaceType.ToLower() == "gev";
            adapter.IPAddress = ifaceInfo.GevInterfaceIPAddress;
            adapter.IsFilterDriverEnabled = ifaceInfo.FilterDriverStatus;

            ManagedCamera goodCam = GigECamera("1001", 0xC0A80110, AccessMode.ReadWrite);
            ManagedCamera wrongSubnetCam = GigECamera("1002", 0x0A000005, AccessMode.NoAccess);
            ManagedCamera busyCam = GigECamera("1003", 0xC0A80111, AccessMode.ReadOnly);
            DeviceRecord good = AddCamera(adapter, goodCam);
            DeviceRecord wrongSubnet = AddCamera(adapter, wrongSubnetCam);
            wrongSubnet.BadSubnet = true;
            DeviceRecord busy = AddCamera(adapter, busyCam);

            Assert.Equal("192.168.1.1", adapter.IPAddress);
            // MAC text puts a double colon between bytes.
            Assert.Equal("00::1A::2B::3C::4D::5E", ifaceInfo.GevInterfaceMacAddress);
            Assert.True(adapter.IsFilterDriverEnabled);
            Assert.True(adapter.IsGigEAdapter);
            Assert.False(adapter.IsUSBAdapter);
            Assert.Same(system, root.Items.Single());
            Assert.Same(adapter, good.parent);

            Assert.Equal("1001", good.Serial);
            Assert.Equal("192.168.1.16", good.IPAddress);
            Assert.True(good.IsGigECamera);
            Assert.True(good.IsGood);
            // Camera records are numbered 0, 1, 2 in creation order; the adapter record gets none.
            Assert.Equal(new int?[] { 0, 1, 2 }, new[] { good.DeviceIndexCount, wrongSubnet.DeviceIndexCount, busy.DeviceIndexCount });
            Assert.Null(adapter.DeviceIndexCount);

            Assert.True(wrongSubnet.IsBad);
            Assert.False(wrongSubnet.NoCCP);
            Assert.True(busy.NoCCP);
            Assert.True(busy.IsBad);

            // Once this process has opened the camera it is no longer "in use elsewhere".
            busyCam.Init();
            Assert.True(busy.IsInitialized);
            Assert.False(busy.NoCCP);

            // GetAllChildren returns only the camera records, in insertion order, leaving out the
            // system and adapter records.
            Assert.Equal(new[] { good, wrongSubnet, busy }, root.GetAllChildren());
        }

        [Fact]
        public void FlagChangeAnnouncesDerivedFlags()
        {
            DeviceRecord record = new DeviceRecord("Cam", "1", "", false, null);
            List<string> changed = new List<string>();
            record.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Setting WrongDriver also raises PropertyChanged for the derived IsBad and IsGood.
            record.WrongDriver = true;

            Assert.Contains("IsBad", changed);
            Assert.Contains("IsGood", changed);
            Assert.False(record.IsGood);
        }

        [Fact]
        public void InterfaceWithoutDevicesReadsNoDeviceNodes()
        {
            NodeMap map = GigEInterfaceMap();
            // Device nodes added to an interface map: the two-argument constructor with false
            // ignores them, while the one-argument constructor reads them.
            map.Add(new StringNode("DeviceID", "stale"));
            map.Add(new Integer("GevDeviceIPAddress", 0xC0A80110));

            DeviceInformation empty = new DeviceInformation(map, false);
            DeviceInformation withDevice = new DeviceInformation(map);
            // An unreadable InterfaceID and absent other nodes give empty strings and false.
            DeviceInformation none = new DeviceInformation(new NodeMap(new StringNode("InterfaceID", "x") { IsReadable = false }));

            Assert.Equal("GigE NIC", empty.InterfaceDisplayName);
            Assert.Equal("", empty.DeviceID);
            Assert.Equal("", empty.GevDeviceIPAddress);
            Assert.Equal("stale", withDevice.DeviceID);
            Assert.Equal("", none.InterfaceID);
            Assert.Equal("", none.GevInterfaceIPAddress);
            Assert.False(none.FilterDriverStatus);
        }

        [Fact]
        public void PropertyListPutsSerialFirstAndSkipsUnreadableNodes()
        {
            NodeMap map = new NodeMap(
                new StringNode("DeviceModelName", "Cam") { DisplayName = "Device Model Name" },
                new Integer("Hidden", 5) { IsReadable = false },
                new Command("GevDeviceForceIP", () => { }),
                new StringNode("DeviceSerialNumber", "1001") { DisplayName = "Device Serial Number" });

            // With true the serial comes first although it is last in the map, and the unreadable
            // node and the command are left out; with false the map order starts with the model
            // name.
            DevicePropertyList device = new DevicePropertyList(map, true);
            DevicePropertyList iface = new DevicePropertyList(map, false);

            // Each entry is written as "DisplayName: value" followed by a newline.
            Assert.Equal("Device Serial Number: 1001" + Environment.NewLine + "Device Model Name: Cam" + Environment.NewLine, device.ToString());
            Assert.Equal("Device Model Name", iface.Properties.First().Key);
        }

        [Fact]
        public void ListenerTurnsArrivalAndRemovalIntoDelegates()
        {
            ManagedInterface iface = new ManagedInterface(new NodeMap());
            InterfaceEventListener listener = new InterfaceEventListener();
            List<string> events = new List<string>();
            listener.DeviceArrivalHandler += serial => events.Add("+" + serial);
            listener.DeviceRemovalHandler += serial => events.Add("-" + serial);
            iface.RegisterEvent(listener);
            ManagedCamera camera = GigECamera("4242", 0, AccessMode.ReadWrite);

            // Both handlers have run by the time the calls return, since the events are checked
            // right after.
            iface.AddCamera(camera);
            iface.RemoveCamera(camera);

            Assert.Equal(new[] { "+4242", "-4242" }, events);
        }

        [Fact]
        public void FirmwareUpdateReportsProgressAndResult()
        {
            string file = Path.GetTempFileName();
            // 200000 zero bytes; the first update reports success with this file.
            File.WriteAllBytes(file, new byte[200000]);
            try
            {
                FirmwareUpdateHelper helper = new FirmwareUpdateHelper();
                helper.Info = new DeviceInformation(GigECamera("1001", 0, AccessMode.ReadWrite).GetTLDeviceNodeMap());
                helper.Path = file;
                List<int> progress = new List<int>();
                List<string> messages = new List<string>();
                List<Tuple<bool, string, string>> results = new List<Tuple<bool, string, string>>();
                helper.ProgressChanged += (serial, action, global, current) => progress.Add(global);
                helper.ReceiveUpdatorMessage += (serial, message) => messages.Add(message);
                helper.UpdatedCompleted += (success, serial, result) => results.Add(Tuple.Create(success, serial, result));

                helper.DoFirmwareUpdate();
                // A path to a missing file makes the second call report failure through
                // UpdatedCompleted, with the path in the result text, rather than throw.
                helper.Path = file + ".missing";
                helper.DoFirmwareUpdate();

                Assert.Equal(100, progress.Last());
                Assert.NotEmpty(messages);
                Assert.Equal(2, results.Count);
                Assert.True(results[0].Item1);
                Assert.Equal("1001", results[0].Item2);
                Assert.False(results[1].Item1);
                Assert.Contains(".missing", results[1].Item3);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
