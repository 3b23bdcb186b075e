/*
 * Two xUnit tests exercise the driver settings controls against fake entries placed in static
 * registries. Each test removes its entries in a finally block, so a failed assertion does not
 * leave them behind for other tests. The first test registers one USB device with a third-party
 * driver and one with the SDK driver, both under the same controller. It then checks discovery,
 * parent lookup and setup, and checks that the Switch button moves the selected device to the SDK
 * driver and back. The second test adds two GigE interfaces, one with a read-only filter driver
 * node, plus a USB3 interface, and checks which are listed and which checks reach the node.
 */
using System.Linq;
using System.Windows.Forms;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.Forms;
using SpinSwitchLibrary;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class DriverControlTests
    {
        /// <summary>
        /// The two device IDs are the same up to the last backslash, so only the registered driver
        /// can decide which of them discovery reports.
        /// </summary>
        private const string ThirdPartyDevice = @"USB\VID_1E10&PID_4000\TEST3RD";
        private const string OwnDevice = @"USB\VID_1E10&PID_4000\TESTOWN";
        /// <summary>
        /// Registered as the parent of both devices, so FindParentAdapterID must return it.
        /// </summary>
        private const string Controller = @"PCI\VEN_8086&DEV_A36D\TESTCTRL";

        [Fact]
        public void ThirdPartyDeviceIsFoundAndSwitchedToTheSdkDriver()
        {
            DriverInfo thirdParty = new DriverInfo("Generic USB Device", "Other Vendor", "6.1.0.0", "2019-05-01");
            DeviceRegistry.Register(ThirdPartyDevice, Controller, InterfaceType.USB, thirdParty);
            // This device already has the SDK driver and is the negative case for discovery.
            DeviceRegistry.Register(OwnDevice, Controller, InterfaceType.USB, DeviceRegistry.SdkDriver);
            try
            {
                using (Form form = new Form())
                {
                    DeviceDriverControl control = new DeviceDriverControl(InterfaceType.USB);
                    form.Controls.Add(control);
                    // Button.PerformClick only raises Click when the button can be selected, which
                    // needs it and all its parents visible, so the form is shown before the clicks
                    // below.
                    form.Show();

                    var found = control.FindU3VCamerasWith3rdPartyDriver();
                    Assert.Contains(ThirdPartyDevice, found.Keys);
                    Assert.DoesNotContain(OwnDevice, found.Keys);
                    Assert.Equal(Controller, control.FindParentAdapterID(ThirdPartyDevice));
                    // An ID that was never registered gives an empty string, not null.
                    Assert.Equal("", control.FindParentAdapterID(@"USB\UNKNOWN"));

                    Assert.False(control.UIReady);
                    control.PopulateControls();
                    Assert.True(control.UIReady);
                    // The ID is passed in lower case yet must select the third-party device, so
                    // the control has to match IDs without regard to case.
                    control.SetDeviceElement(ThirdPartyDevice.ToLower());
                    Assert.Equal("Generic USB Device", control.GetDeviceElement().driver.Name);

                    // AllControls walks nested containers, and Single throws unless exactly one
                    // button anywhere inside the control is labelled Switch.
                    Button switchButton = AllControls(control).OfType<Button>().Single(b => b.Text == "Switch");
                    switchButton.PerformClick();

                    // After the switch, both the name and the version shown must come from the SDK
                    // driver, and discovery must stop reporting the device.
                    Assert.Equal(DeviceRegistry.SdkDriverName, control.GetDeviceElement().driver.Name);
                    Assert.Equal(DeviceRegistry.SdkDriver.Version, control.GetDeviceElement().driver.Version);
                    Assert.DoesNotContain(ThirdPartyDevice, control.FindU3VCamerasWith3rdPartyDriver().Keys);

                    // The driver the device came with stays on offer, so the switch can be undone.
                    switchButton.PerformClick();
                    Assert.Equal("Generic USB Device", control.GetDeviceElement().driver.Name);
                }
            }
            finally
            {
                // Runs even when an assertion fails, because the registry entries outlive this
                // test.
                DeviceRegistry.Unregister(ThirdPartyDevice);
                DeviceRegistry.Unregister(OwnDevice);
            }
        }

        [Fact]
        public void FilterDriverIsSwitchedOnWritableGigEInterfacesOnly()
        {
            BoolNode writable = new BoolNode("GevInterfaceFilterDriverStatus", false);
            // Both nodes share one name but sit in separate node maps, so lookups by name do not
            // clash.
            BoolNode readOnly = new BoolNode("GevInterfaceFilterDriverStatus", false) { IsWritable = false };
            ManagedInterface gev = new ManagedInterface(new NodeMap(
                new StringNode("InterfaceType", "GEV"), new StringNode("InterfaceDisplayName", "Test GigE A"), writable));
            ManagedInterface locked = new ManagedInterface(new NodeMap(
                new StringNode("InterfaceType", "GEV"), new StringNode("InterfaceDisplayName", "Test GigE B"), readOnly));
            // This interface has no filter driver node and is not GigE, so the control must leave
            // it out.
            ManagedInterface usb = new ManagedInterface(new NodeMap(
                new StringNode("InterfaceType", "USB3"), new StringNode("InterfaceDisplayName", "Test USB")));
            ManagedSystem.AddInterface(gev);
            ManagedSystem.AddInterface(locked);
            ManagedSystem.AddInterface(usb);
            try
            {
                using (FilterDriverControl control = new FilterDriverControl())
                {
                    // The control's Interfaces list is used to index the list box, so the two must
                    // stay in the same order.
                    Assert.DoesNotContain(usb, control.Interfaces);
                    int gevIndex = control.Interfaces.IndexOf(gev);
                    int lockedIndex = control.Interfaces.IndexOf(locked);
                    // Starts unchecked because the node it mirrors holds false.
                    Assert.False(control.InterfaceListBox.GetItemChecked(gevIndex));

                    // SetItemChecked raises the CheckedListBox ItemCheck event, and the control
                    // reacts to that event by writing the node.
                    control.InterfaceListBox.SetItemChecked(gevIndex, true);
                    control.InterfaceListBox.SetItemChecked(lockedIndex, true);

                    Assert.True(writable.Value);
                    // BoolNode's setter ignores IsWritable, so this value staying false shows that
                    // the control itself refused the write.
                    Assert.False(readOnly.Value);
                    // The refused item must also appear unchecked, so the list never shows a state
                    // the node does not have.
                    Assert.False(control.InterfaceListBox.GetItemChecked(lockedIndex));
                }
            }
            finally
            {
                // Removes the interfaces even on failure, since ManagedSystem keeps them beyond
                // this test.
                ManagedSystem.RemoveInterface(gev);
                ManagedSystem.RemoveInterface(locked);
                ManagedSystem.RemoveInterface(usb);
            }
        }

        /// <summary>
        /// Yields depth first, each control before its own children, recursing through every level
        /// of nesting.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                {
                    yield return grandChild;
                }
            }
        }
    }
}
