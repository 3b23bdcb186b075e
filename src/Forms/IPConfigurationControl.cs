using System.Drawing;
using System.Windows.Forms;
using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// The part shared by the camera and adapter IP controls: address, subnet mask and default
    /// gateway boxes, an Apply button and a status line, and the check of the entered values.
    /// </summary>
    internal abstract class IPConfigurationControl : UserControl
    {
        private readonly IPAddressControl _addressControl = new IPAddressControl();
        private readonly IPAddressControl _subnetMaskControl = new IPAddressControl();
        private readonly IPAddressControl _gatewayControl = new IPAddressControl();
        private readonly Label _statusLabel = new Label();
        private readonly Button _applyButton = new Button();

        /// <param name="top">where the first row starts, below what the derived control shows above it</param>
        protected IPConfigurationControl(int top)
        {
            AddRow("IP Address:", _addressControl, top);
            AddRow("Subnet Mask:", _subnetMaskControl, top + 35);
            AddRow("Default Gateway:", _gatewayControl, top + 70);

            _applyButton.Text = "Apply";
            _applyButton.Location = new Point(250, top + 110);
            _applyButton.Size = new Size(75, 23);
            _applyButton.Enabled = false;
            _applyButton.Click += (sender, e) => ApplyConfiguration();
            Controls.Add(_applyButton);

            _statusLabel.Location = new Point(10, top + 140);
            _statusLabel.Size = new Size(320, 60);
            Controls.Add(_statusLabel);

            Size = new Size(340, top + 205);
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

        protected Button ApplyButton
        {
            get { return _applyButton; }
        }

        /// <summary>
        /// Checks the entered configuration and, if it is valid, applies it. Otherwise the reason
        /// is shown and nothing is changed.
        /// </summary>
        internal abstract void ApplyConfiguration();

        /// <summary>
        /// The entered configuration as IPAddressValidator checks it, or null after showing the
        /// validator's message.
        /// </summary>
        protected IPConfiguration ValidateEntry()
        {
            string errors = string.Empty;
            IPConfiguration config = IPAddressValidator.ValidateIPConfig(_addressControl.IPAddressInString,
                                                                         _subnetMaskControl.IPAddressInString,
                                                                         _gatewayControl.IPAddressInString,
                                                                         ref errors);
            if (errors.Length > 0)
            {
                _statusLabel.Text = errors;
                return null;
            }
            return config;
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
