using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// Shows a network adapter's IPv4 address, subnet mask and default gateway, and sets a
    /// checked static configuration on the adapter through WMI.
    /// </summary>
    internal class NetworkInterfaceControl : UserControl
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(NetworkInterfaceControl));

        private readonly Label _adapterLabel;
        private readonly IPAddressControl _addressControl;
        private readonly IPAddressControl _subnetMaskControl;
        private readonly IPAddressControl _gatewayControl;
        private readonly Label _statusLabel;
        private readonly Button _applyButton;

        private NetworkInterface _adapter;

        public NetworkInterfaceControl()
        {
            _adapterLabel = new Label();
            _addressControl = new IPAddressControl();
            _subnetMaskControl = new IPAddressControl();
            _gatewayControl = new IPAddressControl();
            _statusLabel = new Label();
            _applyButton = new Button();

            _adapterLabel.Location = new Point(10, 10);
            _adapterLabel.Size = new Size(320, 20);
            Controls.Add(_adapterLabel);

            AddRow("IP Address:", _addressControl, 35);
            AddRow("Subnet Mask:", _subnetMaskControl, 70);
            AddRow("Default Gateway:", _gatewayControl, 105);

            _applyButton.Text = "Apply";
            _applyButton.Location = new Point(250, 145);
            _applyButton.Size = new Size(75, 23);
            _applyButton.Enabled = false;
            _applyButton.Click += (sender, e) => ApplyConfiguration();
            Controls.Add(_applyButton);

            _statusLabel.Location = new Point(10, 175);
            _statusLabel.Size = new Size(320, 60);
            Controls.Add(_statusLabel);

            Size = new Size(340, 240);
        }

        internal IPAddressControl AddressControl
        {
            get { return _addressControl; }
        }

        internal IPAddressControl SubnetMaskControl
        {
            get { return _subnetMaskControl; }
        }

        internal IPAddressControl GatewayControl
        {
            get { return _gatewayControl; }
        }

        internal Label StatusLabel
        {
            get { return _statusLabel; }
        }

        /// <summary>
        /// Shows the adapter's current IPv4 configuration.
        /// </summary>
        /// <param name="adapter">the adapter, or null when none was found</param>
        public void SetAdapter(NetworkInterface adapter)
        {
            _adapter = adapter;
            _addressControl.IPAddressInString = "0.0.0.0";
            _subnetMaskControl.IPAddressInString = "0.0.0.0";
            _gatewayControl.IPAddressInString = "0.0.0.0";
            _statusLabel.Text = string.Empty;

            if (adapter == null)
            {
                _adapterLabel.Text = "No network adapter found.";
                _statusLabel.Text = "The adapter could not be identified on this machine.";
                _applyButton.Enabled = false;
                return;
            }

            _adapterLabel.Text = adapter.Description;
            _applyButton.Enabled = true;
            try
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                UnicastIPAddressInformation unicast = properties.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (unicast != null)
                {
                    _addressControl.IPAddressInString = unicast.Address.ToString();
                    if (unicast.IPv4Mask != null)
                    {
                        _subnetMaskControl.IPAddressInString = unicast.IPv4Mask.ToString();
                    }
                }
                GatewayIPAddressInformation gateway = properties.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                if (gateway != null)
                {
                    _gatewayControl.IPAddressInString = gateway.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                log.Error("Problem reading the network adapter's IP configuration.", ex);
                _statusLabel.Text = "Problem reading the adapter's IP configuration: " + ex.Message;
            }
        }

        /// <summary>
        /// Checks the entered configuration and, if it is valid, sets it as the adapter's static
        /// IPv4 configuration. Otherwise the reason is shown and nothing is changed.
        /// </summary>
        internal void ApplyConfiguration()
        {
            if (_adapter == null) return;

            string errors = string.Empty;
            IPConfiguration config = IPAddressValidator.ValidateIPConfig(_addressControl.IPAddressInString,
                                                                         _subnetMaskControl.IPAddressInString,
                                                                         _gatewayControl.IPAddressInString,
                                                                         ref errors);
            if (errors.Length > 0)
            {
                _statusLabel.Text = errors;
                return;
            }

            try
            {
                ManagementObject adapterConfig = FindAdapterConfiguration();
                if (adapterConfig == null)
                {
                    _statusLabel.Text = "The adapter's configuration was not found on this machine.";
                    return;
                }

                ManagementBaseObject staticParams = adapterConfig.GetMethodParameters("EnableStatic");
                staticParams["IPAddress"] = new string[] { config.Address.ToString() };
                staticParams["SubnetMask"] = new string[] { config.NetMask.ToString() };
                uint result = (uint)adapterConfig.InvokeMethod("EnableStatic", staticParams, null)["ReturnValue"];
                // 0 is success and 1 is success with a restart needed.
                if (result > 1)
                {
                    _statusLabel.Text = string.Format("The adapter refused the IP address and subnet mask (error {0}).", result);
                    return;
                }

                // A gateway of 0.0.0.0 means none is set.
                if (!config.Gateway.Equals(IPAddress.Any))
                {
                    ManagementBaseObject gatewayParams = adapterConfig.GetMethodParameters("SetGateways");
                    gatewayParams["DefaultIPGateway"] = new string[] { config.Gateway.ToString() };
                    gatewayParams["GatewayCostMetric"] = new ushort[] { 1 };
                    result = (uint)adapterConfig.InvokeMethod("SetGateways", gatewayParams, null)["ReturnValue"];
                    if (result > 1)
                    {
                        _statusLabel.Text = string.Format("The adapter refused the default gateway (error {0}).", result);
                        return;
                    }
                }
                _statusLabel.Text = "Adapter IP configuration applied.";
            }
            catch (Exception ex)
            {
                log.Error("Problem applying the network adapter's IP configuration.", ex);
                _statusLabel.Text = "Problem applying the adapter's IP configuration: " + ex.Message;
            }
        }

        private ManagementObject FindAdapterConfiguration()
        {
            // WMI writes the MAC as "00:1A:2B:3C:4D:5E"; PhysicalAddress gives "001A2B3C4D5E".
            string mac = _adapter.GetPhysicalAddress().ToString();
            using (ManagementClass adapterConfigs = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                foreach (ManagementObject adapterConfig in adapterConfigs.GetInstances())
                {
                    string configMac = adapterConfig["MACAddress"] as string;
                    string description = adapterConfig["Description"] as string;
                    if ((configMac != null && mac.Length > 0 &&
                         string.Equals(configMac.Replace(":", "").Replace("-", ""), mac, StringComparison.OrdinalIgnoreCase)) ||
                        (description != null && description == _adapter.Description))
                    {
                        return adapterConfig;
                    }
                }
            }
            return null;
        }

        private void AddRow(string text, IPAddressControl addressControl, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(10, top + 6);
            label.Size = new Size(100, 20);
            Controls.Add(label);
            addressControl.Location = new Point(110, top);
            Controls.Add(addressControl);
        }
    }
}
