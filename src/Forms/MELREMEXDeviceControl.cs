using System;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// Shows a GigE camera's current IP address, subnet mask and default gateway, and saves a
    /// checked configuration to the camera's persistent IP settings. The saved configuration
    /// takes effect the next time the camera starts.
    /// </summary>
    internal class MELREMEXDeviceControl : IPConfigurationControl
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MELREMEXDeviceControl));

        private IManagedCamera _camera;
        private bool _initializedOnConnect;

        public MELREMEXDeviceControl()
            : base(10)
        {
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
            AddressControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceIPAddress");
            SubnetMaskControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceSubnetMask");
            GatewayControl.IPAddressInString = ReadAddress(tlNodeMap, "GevDeviceGateway");
            StatusLabel.Text = string.Empty;
            ApplyButton.Enabled = true;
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
            ApplyButton.Enabled = false;
        }

        /// <summary>
        /// Writes a valid entered configuration to the camera's persistent IP nodes.
        /// </summary>
        internal override void ApplyConfiguration()
        {
            if (_camera == null) return;

            IPConfiguration config = ValidateEntry();
            if (config == null) return;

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
                    StatusLabel.Text = "Persistent IP configuration saved. It takes effect when the device restarts.";
                }
                else
                {
                    StatusLabel.Text = "The device's persistent IP address cannot be written.";
                }
            }
            catch (Exception ex)
            {
                log.Error("Problem saving persistent IP configuration.", ex);
                StatusLabel.Text = "Problem saving persistent IP configuration: " + ex.Message;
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
    }
}
