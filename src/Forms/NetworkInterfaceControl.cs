/*
 * Shows a network adapter's first IPv4 address, mask and gateway in the base class's rows, and
 * sets an entered configuration on that adapter through WMI. SetAdapter must run first, since
 * Apply stays disabled until it gets an adapter. ApplyConfiguration checks the entry with
 * ValidateEntry and looks up the adapter's Win32_NetworkAdapterConfiguration instance. It then
 * calls EnableStatic and, if that succeeds and a gateway was given, SetGateways. Each failure ends
 * with a message on the status line.
 */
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
    internal class NetworkInterfaceControl : IPConfigurationControl
    {
        /// <summary>
        /// Each instance has its own logger.
        /// </summary>
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(NetworkInterfaceControl));

        /// <summary>
        /// Sits in the space that base(35) leaves above the IP rows: y 10 to 30, just before the
        /// first row at 35.
        /// </summary>
        private readonly Label _adapterLabel = new Label();

        /// <summary>
        /// Null until SetAdapter gets an adapter, and ApplyConfiguration does nothing while it is
        /// null.
        /// </summary>
        private NetworkInterface _adapter;

        public NetworkInterfaceControl()
            : base(35)
        {
            _adapterLabel.Location = new Point(10, 10);
            _adapterLabel.Size = new Size(320, 20);
            Controls.Add(_adapterLabel);
        }

        /// <summary>
        /// Shows the adapter's current IPv4 configuration.
        /// </summary>
        /// <param name="adapter">the adapter, or null when none was found</param>
        public void SetAdapter(NetworkInterface adapter)
        {
            _adapter = adapter;
            // The boxes are reset first, so a new adapter with no IPv4 address, mask or gateway
            // doesn't show the previous adapter's values.
            AddressControl.IPAddressInString = "0.0.0.0";
            SubnetMaskControl.IPAddressInString = "0.0.0.0";
            GatewayControl.IPAddressInString = "0.0.0.0";
            StatusLabel.Text = string.Empty;

            if (adapter == null)
            {
                _adapterLabel.Text = "No network adapter found.";
                StatusLabel.Text = "The adapter could not be identified on this machine.";
                ApplyButton.Enabled = false;
                return;
            }

            _adapterLabel.Text = adapter.Description;
            // Enabled before the read, so the user can still type and apply values if the read
            // below fails.
            ApplyButton.Enabled = true;
            try
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                // Only the first IPv4 unicast address is shown. IPv6 addresses and any later IPv4
                // addresses are skipped.
                UnicastIPAddressInformation unicast = properties.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (unicast != null)
                {
                    AddressControl.IPAddressInString = unicast.Address.ToString();
                    // With no mask, the box keeps 0.0.0.0.
                    if (unicast.IPv4Mask != null)
                    {
                        SubnetMaskControl.IPAddressInString = unicast.IPv4Mask.ToString();
                    }
                }
                // Only the first IPv4 gateway is shown. If there is none, the box stays at
                // 0.0.0.0.
                GatewayIPAddressInformation gateway = properties.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                if (gateway != null)
                {
                    GatewayControl.IPAddressInString = gateway.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                log.Error("Problem reading the network adapter's IP configuration.", ex);
                StatusLabel.Text = "Problem reading the adapter's IP configuration: " + ex.Message;
            }
        }

        /// <summary>
        /// Sets a valid entered configuration as the adapter's static IPv4 configuration.
        /// </summary>
        internal override void ApplyConfiguration()
        {
            if (_adapter == null) return;

            IPConfiguration config = ValidateEntry();
            if (config == null) return;

            try
            {
                // Null when neither the MAC address nor the description matches any instance.
                ManagementObject adapterConfig = FindAdapterConfiguration();
                if (adapterConfig == null)
                {
                    StatusLabel.Text = "The adapter's configuration was not found on this machine.";
                    return;
                }

                // EnableStatic takes string arrays, and exactly one address with its mask is
                // passed here.
                ManagementBaseObject staticParams = adapterConfig.GetMethodParameters("EnableStatic");
                staticParams["IPAddress"] = new string[] { config.Address.ToString() };
                staticParams["SubnetMask"] = new string[] { config.NetMask.ToString() };
                uint result = (uint)adapterConfig.InvokeMethod("EnableStatic", staticParams, null)["ReturnValue"];
                // 0 is success and 1 is success with a restart needed.
                if (result > 1)
                {
                    // Returning here skips the gateway, so a refused address never leaves a new
                    // gateway behind. For example, a return of 5 shows "(error 5)".
                    StatusLabel.Text = string.Format("The adapter refused the IP address and subnet mask (error {0}).", result);
                    return;
                }

                // A gateway of 0.0.0.0 means none is set.
                if (!config.Gateway.Equals(IPAddress.Any))
                {
                    ManagementBaseObject gatewayParams = adapterConfig.GetMethodParameters("SetGateways");
                    gatewayParams["DefaultIPGateway"] = new string[] { config.Gateway.ToString() };
                    // One cost for one gateway, so the two arrays have the same length.
                    gatewayParams["GatewayCostMetric"] = new ushort[] { 1 };
                    result = (uint)adapterConfig.InvokeMethod("SetGateways", gatewayParams, null)["ReturnValue"];
                    if (result > 1)
                    {
                        StatusLabel.Text = string.Format("The adapter refused the default gateway (error {0}).", result);
                        return;
                    }
                }
                // Reached only when EnableStatic succeeded and the gateway was either set or
                // skipped.
                StatusLabel.Text = "Adapter IP configuration applied.";
            }
            catch (Exception ex)
            {
                log.Error("Problem applying the network adapter's IP configuration.", ex);
                StatusLabel.Text = "Problem applying the adapter's IP configuration: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the first instance that matches the adapter by MAC address, with ":" and "-"
        /// removed and case ignored, or else by an exact description match.
        /// </summary>
        private ManagementObject FindAdapterConfiguration()
        {
            // WMI writes the MAC as "00:1A:2B:3C:4D:5E"; PhysicalAddress gives "001A2B3C4D5E".
            string mac = _adapter.GetPhysicalAddress().ToString();
            // The using block disposes the ManagementClass, while the instance found is returned
            // to the caller.
            using (ManagementClass adapterConfigs = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                foreach (ManagementObject adapterConfig in adapterConfigs.GetInstances())
                {
                    string configMac = adapterConfig["MACAddress"] as string;
                    string description = adapterConfig["Description"] as string;
                    // The mac.Length test means an adapter with no physical address can only match
                    // by description.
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
    }
}
