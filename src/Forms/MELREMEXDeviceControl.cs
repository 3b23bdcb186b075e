using System;
using System.Drawing;
using System.Windows.Forms;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// Shows a GigE camera's current IP address, subnet mask and default gateway, and saves a
    /// checked configuration to the camera's persistent IP settings. The saved configuration
    /// takes effect the next time the camera starts.
    /// </summary>
    internal class MELREMEXDeviceControl : UserControl
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MELREMEXDeviceControl));

        private readonly IPAddressControl _addressControl;
        private readonly IPAddressControl _subnetMaskControl;
        private readonly IPAddressControl _gatewayControl;
        private readonly Label _statusLabel;
        private readonly Button _applyButton;

        private IManagedCamera _camera;
        private bool _initializedOnConnect;

        public MELREMEXDeviceControl()
        {
            _addressControl = new IPAddressControl();
            _subnetMaskControl = new IPAddressControl();
            _gatewayControl = new IPAddressControl();
            _statusLabel = new Label();
            _applyButton = new Button();

            AddRow("IP Address:", _addressControl, 10);
            AddRow("Subnet Mask:", _subnetMaskControl, 45);
            AddRow("Default Gateway:", _gatewayControl, 80);

            _applyButton.Text = "Apply";
            _applyButton.Location = new Point(250, 120);
            _applyButton.Size = new Size(75, 23);
            _applyButton.Enabled = false;
            _applyButton.Click += (sender, e) => ApplyConfiguration();
            Controls.Add(_applyButton);

            _statusLabel.Location = new Point(10, 150);
            _statusLabel.Size = new Size(320, 60);
            Controls.Add(_statusLabel);

            Size = new Size(340, 215);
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
        /// Attaches the control to a camera and shows its current IP configuration.
        /// </summary>
        /// <param name="camera">GigE camera to configure</param>
        /// <param name="initialize">true to initialize the camera now and keep it initialized
        /// until Disconnect; false to initialize it only while a configuration is saved</param>
        public void Connect(IManagedCamera camera, bool initialize)
        {
            _camera = camera;
            _initializedOnConnect = false;
            if (initialize && !camera.IsInitialized())
            {
                camera.Init();
                _initializedOnConnect = true;
            }

            INodeMap tlNodeMap = camera.GetTLDeviceNodeMap();
            _addressControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceIPAddress");
            _subnetMaskControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceSubnetMask");
            _gatewayControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceGateway");
            _statusLabel.Text = string.Empty;
            _applyButton.Enabled = true;
        }

        /// <summary>
        /// Releases the camera; deinitializes it if Connect initialized it.
        /// </summary>
        public void Disconnect()
        {
            if (_camera != null && _initializedOnConnect && _camera.IsInitialized())
            {
                _camera.DeInit();
            }
            _camera = null;
            _initializedOnConnect = false;
            _applyButton.Enabled = false;
        }

        /// <summary>
        /// Checks the entered configuration and, if it is valid, writes it to the camera's
        /// persistent IP nodes. Otherwise the reason is shown and nothing is written.
        /// </summary>
        internal void ApplyConfiguration()
        {
            if (_camera == null) return;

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

            // The persistent IP settings live in the GenICam node map, which needs Init. A camera
            // that was already initialized is left as it was.
            bool wasInitialized = _camera.IsInitialized();
            try
            {
                if (!wasInitialized)
                {
                    _camera.Init();
                }
                INodeMap nodeMap = _camera.GetNodeMap();
                IBool usePersistent = nodeMap.GetNode<IBool>("GevCurrentIPConfigurationPersistentIP");
                IInteger persistentIP = nodeMap.GetNode<IInteger>("GevPersistentIPAddress");
                IInteger persistentSubnet = nodeMap.GetNode<IInteger>("GevPersistentSubnetMask");
                IInteger persistentGateway = nodeMap.GetNode<IInteger>("GevPersistentDefaultGateway");
                if (usePersistent != null && usePersistent.IsWritable)
                {
                    usePersistent.Value = true;
                }
                if (persistentIP != null && persistentIP.IsWritable)
                {
                    persistentIP.Value = UtilityClass.IP2Long(config.Address.ToString());
                }
                if (persistentSubnet != null && persistentSubnet.IsWritable)
                {
                    persistentSubnet.Value = UtilityClass.IP2Long(config.NetMask.ToString());
                }
                if (persistentGateway != null && persistentGateway.IsWritable)
                {
                    persistentGateway.Value = UtilityClass.IP2Long(config.Gateway.ToString());
                }
                if (persistentIP != null && persistentIP.IsWritable)
                {
                    _statusLabel.Text = "Persistent IP configuration saved. It takes effect when the device restarts.";
                }
                else
                {
                    _statusLabel.Text = "The device's persistent IP address cannot be written.";
                }
            }
            catch (Exception ex)
            {
                log.Error("Problem saving persistent IP configuration.", ex);
                _statusLabel.Text = "Problem saving persistent IP configuration: " + ex.Message;
            }
            finally
            {
                if (!wasInitialized && _camera.IsInitialized())
                {
                    _camera.DeInit();
                }
            }
        }

        private static string ReadAddress(INodeMap nodeMap, string nodeName)
        {
            // The node holds the IPv4 address with the first octet in the high byte.
            IInteger node = nodeMap.GetNode<IInteger>(nodeName);
            if (node != null && node.IsReadable)
            {
                return UtilityClass.LongToIP(node.Value);
            }
            return "0.0.0.0";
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
