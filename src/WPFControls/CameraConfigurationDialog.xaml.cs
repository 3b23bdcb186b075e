using System;
using System.Windows;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Opened by the selection control when a device on the wrong subnet is selected. It offers
    /// Force IP on the device, Auto Force IP on its interface or on the whole system, optionally
    /// saving the forced address as persistent, and closes once the control has started the work.
    /// Saving applies to the device and system choices: those are the calls that take it.
    /// </summary>
    internal partial class CameraConfigurationDialog : Window
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CameraConfigurationDialog));
        private readonly CameraSelectionInternal _owner;
        private readonly DeviceRecord _record;

        public CameraConfigurationDialog(CameraSelectionInternal owner)
        {
            InitializeComponent();

            _owner = owner;
            _record = owner.CurrentSelectedItem;

            DeviceRecord adapter = _record != null ? _record.parent : null;
            string deviceName = _record == null ? "The device" :
                String.Format("\"{0}\"{1}", _record.Model, string.IsNullOrEmpty(_record.Serial) ? "" : String.Format(" [SN:{0}]", _record.Serial));
            m_txt_message.Text = String.Format("{0}{1} is on a different subnet than its interface{2}{3} and cannot be used until it gets an address on that subnet.",
                                               deviceName,
                                               _record != null && !string.IsNullOrEmpty(_record.IPAddress) ? String.Format(" ({0})", _record.IPAddress) : "",
                                               adapter != null ? String.Format(" \"{0}\"", adapter.Model) : "",
                                               adapter != null && !string.IsNullOrEmpty(adapter.IPAddress) ? String.Format(" ({0}/{1})", adapter.IPAddress, adapter.SubnetMask) : "");

            // Force IP on a single device needs its camera object; a device the SDK lists only as
            // incompatible is reached through its interface.
            btn_forceIPDevice.IsEnabled = _record != null && _record.CameraObject != null && adapter != null && adapter.AdapterInterface != null;
            btn_forceIPAdapter.IsEnabled = adapter != null && adapter.AdapterInterface != null;
        }

        private void OnButtonForceIPDeviceClick(object sender, RoutedEventArgs e)
        {
            Run(() => _owner.ForceIPOnDevice(_record, m_chk_savePersistent.IsChecked == true));
        }

        private void OnButtonForceIPAdapterClick(object sender, RoutedEventArgs e)
        {
            Run(() => _owner.ForceIPOnAdapter(_record.parent));
        }

        private void OnButtonForceIPAllClick(object sender, RoutedEventArgs e)
        {
            Run(() => _owner.ForceIPOnAll(m_chk_savePersistent.IsChecked == true));
        }

        private void Run(Action forceIP)
        {
            try
            {
                forceIP();
            }
            catch (Exception ex)
            {
                log.Error("Problem starting Force IP.", ex);
                MessageBox.Show(this, String.Format("Force IP could not be started.{0}{1}", Environment.NewLine, ex.Message),
                                "Force IP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Close();
        }
    }
}
