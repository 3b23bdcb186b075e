using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// A window showing the camera-selection control. It also holds the public event contract of
    /// the selection control: the event argument classes and handler delegates below. A host
    /// reaches the events and the Register/Unregister methods through SelectionControl.
    /// </summary>
    public partial class CameraSelectionWindow : System.Windows.Window
    {
        public CameraSelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The selection control shown by this window.
        /// </summary>
        public CameraSelectionControl SelectionControl
        {
            get { return m_cameraSelectionControl; }
        }

        /// <summary>
        /// The row an event is about: a camera (IsCamera, Camera and the Interface it was found on,
        /// if set), an interface (Interface) or the system (IsSystem, System).
        /// </summary>
        public class DeviceEventArgs : global::System.EventArgs
        {
            public bool IsCamera { get; set; }
            public bool IsSystem { get; set; }
            public IManagedInterface Interface { get; set; }
            public IManagedCamera Camera { get; set; }
            public ManagedSystem System { get; set; }
        }

        /// <summary>
        /// Sent when a firmware update is about to start (IsStarting; a host should release the
        /// camera) and when it has finished (IsFinished, IsSuccessful, ErrorMessage).
        /// </summary>
        public class FirmwareUpdateEventArgs : global::System.EventArgs
        {
            public bool IsStarting { get; set; }
            public bool IsFinished { get; set; }
            public bool IsSuccessful { get; set; }
            public string ErrorMessage { get; set; }
            public IManagedCamera Camera { get; set; }
        }

        /// <summary>
        /// Sent before a USB driver switch (IsStarting; a host should release the camera) and
        /// after it (IsFinished), with the driver the device uses at that moment.
        /// </summary>
        public class DriverSwitchEventArgs : global::System.EventArgs
        {
            public bool IsStarting { get; set; }
            public bool IsFinished { get; set; }
            public string ErrorMessage { get; set; }
            public IManagedCamera Camera { get; set; }
            public string DriverName { get; set; }
            public string DriverProvider { get; set; }
            public string DriverVersion { get; set; }
            public string DriverDate { get; set; }
        }

        public delegate void DeviceDoubleClickedEventHandler(object sender, DeviceEventArgs args);
        public delegate void DeviceClickedEventHandler(object sender, DeviceEventArgs args);
        public delegate void DeviceStartStopEventHandler(object sender, DeviceEventArgs args);
        public delegate void DeviceDisconnectEventHandler(object sender, DeviceEventArgs args);
        public delegate void DeviceSelectedToConfigHandler(object sender, DeviceEventArgs args);
        public delegate void DeviceFirmwareUpdateEventHandler(object sender, FirmwareUpdateEventArgs args);
        public delegate void DeviceDriverSwitchEventHandler(object sender, DriverSwitchEventArgs args);
    }
}
