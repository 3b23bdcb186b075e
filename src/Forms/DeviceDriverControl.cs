using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using log4net;
using SpinSwitchLibrary;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// Shows a device's current driver and switches it between the camera SDK's own driver and the
    /// third-party driver the device came with, through the driver-switch library.
    /// </summary>
    internal class DeviceDriverControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DeviceDriverControl));

        private readonly InterfaceType _interfaceType;
        private DeviceElement _deviceElement;
        private bool _uiReady;

        private ComboBox _deviceComboBox;
        private Label _driverNameValue;
        private Label _driverProviderValue;
        private Label _driverVersionValue;
        private Label _driverDateValue;
        private ComboBox _targetDriverComboBox;
        private Button _switchButton;
        private Label _statusLabel;

        public DeviceDriverControl(InterfaceType interfaceType)
        {
            _interfaceType = interfaceType;
            InitializeComponent();
        }

        /// <summary>
        /// True once <see cref="PopulateControls"/> has filled the device list.
        /// </summary>
        public bool UIReady
        {
            get { return _uiReady; }
        }

        /// <summary>
        /// The window that hosts this control (a WPF Window). It is closed after a successful switch.
        /// Typed as object so that the control carries no WPF-typed member.
        /// </summary>
        public object ParentWindow { get; set; }

        /// <summary>
        /// The devices of this control's bus that use a driver other than the camera SDK's own
        /// (<see cref="DeviceRegistry.SdkDriverName"/>), keyed by device instance id.
        /// Touches no UI, so it may run on a worker thread.
        /// </summary>
        public Dictionary<string, DeviceElement> FindU3VCamerasWith3rdPartyDriver()
        {
            Dictionary<string, DeviceElement> devices = new Dictionary<string, DeviceElement>();
            foreach (DeviceElement element in DeviceRegistry.GetDevices(_interfaceType))
            {
                if (element.driver.Name != DeviceRegistry.SdkDriverName)
                {
                    devices[element.device.Name] = element;
                }
            }
            return devices;
        }

        /// <summary>
        /// Instance id of the adapter the device is attached to, or "" when unknown.
        /// </summary>
        public string FindParentAdapterID(string deviceKey)
        {
            return DeviceRegistry.FindParentId(deviceKey) ?? "";
        }

        /// <summary>
        /// Fills the device list with the devices of this control's bus.
        /// </summary>
        public void PopulateControls()
        {
            _deviceComboBox.Items.Clear();
            foreach (DeviceElement element in DeviceRegistry.GetDevices(_interfaceType).OrderBy(d => d.device.Name))
            {
                _deviceComboBox.Items.Add(element);
            }
            _uiReady = true;
            ShowDevice(_deviceElement);
        }

        public void SetDeviceElement(DeviceElement element)
        {
            if (element != null && !_deviceComboBox.Items.Contains(element))
            {
                _deviceComboBox.Items.Add(element);
            }
            _deviceElement = element;
            _statusLabel.Text = "";
            ShowDevice(element);
        }

        /// <summary>
        /// Selects the device with this instance id; no device is selected when it is unknown.
        /// </summary>
        public void SetDeviceElement(string deviceInstanceId)
        {
            DeviceElement element = DeviceRegistry.FindDevice(deviceInstanceId);
            SetDeviceElement(element);
            if (element == null)
            {
                _statusLabel.Text = string.Format("Device \"{0}\" was not found.", deviceInstanceId);
            }
        }

        public DeviceElement GetDeviceElement()
        {
            return _deviceElement;
        }

        private void ShowDevice(DeviceElement element)
        {
            _deviceComboBox.SelectedItem = element;

            DriverInfo driver = element == null ? null : element.driver;
            _driverNameValue.Text = driver == null ? "" : driver.Name;
            _driverProviderValue.Text = driver == null ? "" : driver.Provider;
            _driverVersionValue.Text = driver == null ? "" : driver.Version;
            _driverDateValue.Text = driver == null ? "" : driver.Date;

            _targetDriverComboBox.Items.Clear();
            if (element != null)
            {
                foreach (DriverInfo available in DeviceRegistry.GetAvailableDrivers(element.device.Name))
                {
                    _targetDriverComboBox.Items.Add(available);
                }
                // Offer the driver the device does not use yet.
                _targetDriverComboBox.SelectedItem = _targetDriverComboBox.Items.Cast<DriverInfo>().FirstOrDefault(d => d.Name != driver.Name)
                    ?? _targetDriverComboBox.Items.Cast<DriverInfo>().FirstOrDefault();
            }
            _switchButton.Enabled = element != null;
        }

        private void DeviceComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            SetDeviceElement(_deviceComboBox.SelectedItem as DeviceElement);
        }

        private void SwitchButton_Click(object sender, EventArgs e)
        {
            DeviceElement element = _deviceElement;
            DriverInfo target = _targetDriverComboBox.SelectedItem as DriverInfo;
            if (element == null || target == null)
            {
                return;
            }

            if (element.driver.Name == target.Name)
            {
                _statusLabel.Text = string.Format("{0} already uses {1}.", element.device.Name, target.Name);
                return;
            }

            try
            {
                DeviceRegistry.SwitchDriver(element.device.Name, target);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Problem switching the driver of {0}.", element.device.Name), ex);
                _statusLabel.Text = string.Format("Driver switch failed: {0}", ex.Message);
                return;
            }

            log.Info(string.Format("Switched the driver of {0} to {1}.", element.device.Name, target.Name));
            ShowDevice(element);
            _statusLabel.Text = string.Format("{0} now uses {1}.", element.device.Name, element.driver.Name);

            if (ParentWindow != null)
            {
                CloseWindow(ParentWindow);
            }
        }

        /// <summary>
        /// Closes the hosting WPF window once the click has been handled. Kept apart so that WPF
        /// types are resolved only when a window is actually set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseWindow(object window)
        {
            System.Windows.Window wpfWindow = window as System.Windows.Window;
            if (wpfWindow != null)
            {
                wpfWindow.Dispatcher.BeginInvoke(new Action(wpfWindow.Close));
            }
        }

        private void InitializeComponent()
        {
            _deviceComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
            _deviceComboBox.SelectionChangeCommitted += DeviceComboBox_SelectionChangeCommitted;
            _driverNameValue = new Label { AutoSize = true };
            _driverProviderValue = new Label { AutoSize = true };
            _driverVersionValue = new Label { AutoSize = true };
            _driverDateValue = new Label { AutoSize = true };
            _targetDriverComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
            _switchButton = new Button { Text = "Switch", AutoSize = true, Enabled = false };
            _switchButton.Click += SwitchButton_Click;
            _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };

            TableLayoutPanel layout = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            AddRow(layout, "Device:", _deviceComboBox);
            AddRow(layout, "Current driver:", _driverNameValue);
            AddRow(layout, "Provider:", _driverProviderValue);
            AddRow(layout, "Version:", _driverVersionValue);
            AddRow(layout, "Date:", _driverDateValue);
            AddRow(layout, "Switch to:", _targetDriverComboBox);
            AddRow(layout, "", _switchButton);
            layout.Controls.Add(_statusLabel);
            layout.SetColumnSpan(_statusLabel, 2);

            Controls.Add(layout);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        private static void AddRow(TableLayoutPanel layout, string caption, Control value)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(value);
        }
    }
}
