/*
 * Wraps an internally built selection control inside a public UserControl and exposes its surface
 * by forwarding. The constructor loads the markup, then creates the inner control and places it in
 * the root grid; after that the wrapper holds no state besides that one reference. Events forward
 * their add and remove accessors, properties and methods pass arguments and results straight
 * through, and Dispose hands off to the inner control's Dispose. A host attaches handlers, changes
 * DisplayAllAdapters, asks for rescans or selects a device by serial number on this object, while
 * all the work happens in the inner control.
 */
using System;
using System.Windows.Controls;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// The public camera-selection control. It hosts the internal selection control, which scans
    /// for devices as soon as it is created, and hands a host program its events and
    /// Register/Unregister methods unchanged.
    /// </summary>
    public partial class CameraSelectionControl : UserControl, IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every member below forwards to it.
        /// </summary>
        private readonly CameraSelectionInternal _selectionControl;

        public CameraSelectionControl()
        {
            InitializeComponent();

            // Built in code after InitializeComponent, because rootGrid only exists once the
            // markup has been loaded.
            _selectionControl = new CameraSelectionInternal();
            rootGrid.Children.Add(_selectionControl);
        }

        /// <summary>
        /// Raised when a device, interface or the system is selected with a single click.
        /// </summary>
        public event CameraSelectionWindow.DeviceClickedEventHandler OnDeviceClicked
        {
            // Handlers are attached straight to the inner control's event, so removing the same
            // delegate here detaches it there; no wrapper delegate is involved.
            add { _selectionControl.OnDeviceClicked += value; }
            remove { _selectionControl.OnDeviceClicked -= value; }
        }

        /// <summary>
        /// Raised when a usable camera or interface is double-clicked; a host opens it here.
        /// </summary>
        public event CameraSelectionWindow.DeviceDoubleClickedEventHandler OnDeviceDoubleClicked
        {
            add { _selectionControl.OnDeviceDoubleClicked += value; }
            remove { _selectionControl.OnDeviceDoubleClicked -= value; }
        }

        /// <summary>
        /// Raised when a setting a host may want to keep (DisplayAllAdapters) has changed.
        /// </summary>
        public event Action OnSettingsChanged
        {
            // Same forwarding as the two events above; the change notice comes from the inner
            // control.
            add { _selectionControl.OnSettingsChanged += value; }
            remove { _selectionControl.OnSettingsChanged -= value; }
        }

        /// <summary>
        /// Whether interfaces without devices are listed too. Setting it rescans.
        /// </summary>
        public bool DisplayAllAdapters
        {
            // Both reads and writes go to the inner control, which is where the rescan on set
            // takes place.
            get { return _selectionControl.DisplayAllAdapters; }
            set { _selectionControl.DisplayAllAdapters = value; }
        }

        public void RefreshCameraList()
        {
            // Runs the inner control's rescan; this wrapper keeps no list of its own.
            _selectionControl.RefreshCameraList();
        }

        public void SetToolBarVisibility(bool visible)
        {
            _selectionControl.SetToolBarVisibility(visible);
        }

        /// <summary>
        /// Returns whatever the inner control reports for the given serial number.
        /// </summary>
        public bool SelectDeviceBySerialNumber(string serial)
        {
            return _selectionControl.SelectDeviceBySerialNumber(serial);
        }

        /// <summary>
        /// Static, so a host can call it without creating a control; it forwards to the inner
        /// class's static method.
        /// </summary>
        public static long GetInterfaceLinkSpeedFromCamera(StringNode camSerialNum)
        {
            return CameraSelectionInternal.GetInterfaceLinkSpeedFromCamera(camSerialNum);
        }

        /// <summary>
        /// Each Register/Unregister pair hands the handler unchanged to the inner control's
        /// matching method.
        /// </summary>
        public void RegisterStartStopContextMenuEvent(CameraSelectionWindow.DeviceStartStopEventHandler handler)
        {
            _selectionControl.RegisterStartStopContextMenuEvent(handler);
        }

        public void UnregisterStartStopContextMenuEvent(CameraSelectionWindow.DeviceStartStopEventHandler handler)
        {
            _selectionControl.UnregisterStartStopContextMenuEvent(handler);
        }

        public void RegisterConfigureDeviceContextMenuEvent(CameraSelectionWindow.DeviceSelectedToConfigHandler handler)
        {
            _selectionControl.RegisterConfigureDeviceContextMenuEvent(handler);
        }

        public void UnregisterConfigureDeviceContextMenuEvent(CameraSelectionWindow.DeviceSelectedToConfigHandler handler)
        {
            _selectionControl.UnregisterConfigureDeviceContextMenuEvent(handler);
        }

        public void RegisterOnDeviceDisconnectCommandExecutedEvent(CameraSelectionWindow.DeviceDisconnectEventHandler handler)
        {
            _selectionControl.RegisterOnDeviceDisconnectCommandExecutedEvent(handler);
        }

        public void UnregisterOnDeviceDisconnectCommandExecutedEvent(CameraSelectionWindow.DeviceDisconnectEventHandler handler)
        {
            _selectionControl.UnregisterOnDeviceDisconnectCommandExecutedEvent(handler);
        }

        public void RegisterFirmwareUpdateStartingEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            _selectionControl.RegisterFirmwareUpdateStartingEvent(handler);
        }

        public void UnregisterFirmwareUpdateStartingEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            _selectionControl.UnregisterFirmwareUpdateStartingEvent(handler);
        }

        public void RegisterFirmwareUpdateFinishedEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            _selectionControl.RegisterFirmwareUpdateFinishedEvent(handler);
        }

        public void UnregisterFirmwareUpdateFinishedEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            _selectionControl.UnregisterFirmwareUpdateFinishedEvent(handler);
        }

        public void RegisterDriverSwitchStartingEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            _selectionControl.RegisterDriverSwitchStartingEvent(handler);
        }

        public void UnregisterDriverSwitchStartingEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            _selectionControl.UnregisterDriverSwitchStartingEvent(handler);
        }

        public void RegisterDriverSwitchFinishedEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            _selectionControl.RegisterDriverSwitchFinishedEvent(handler);
        }

        public void UnregisterDriverSwitchFinishedEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            _selectionControl.UnregisterDriverSwitchFinishedEvent(handler);
        }

        /// <summary>
        /// Releases the camera objects the control found and the system it opened.
        /// </summary>
        public void Dispose()
        {
            // Disposes only the inner control; it stays in rootGrid.
            _selectionControl.Dispose();
        }
    }
}
