/*
 * A WPF user control that finds Spinnaker interfaces and cameras, shows them as a sortable tree,
 * and runs actions on the selected entry: Force IP, persistent IP saving, firmware update, driver
 * switching, and property display or copy. A refresh clears the lists on the UI thread and starts
 * one BackgroundWorker. The worker enumerates interfaces, cameras, incompatible devices and
 * devices bound to a third-party driver, then sends adapter records back through progress reports.
 * The completion handler then either binds the tree or builds a "0 device detected" summary.
 * Arrival and removal callbacks, a 1200 ms polling timer and the long-running actions all lead
 * back to RefreshCameraList, which refuses to start while the worker is busy, so a postponed
 * request is carried in _refreshRequired until a later tick. The host application takes part
 * through the Register and Unregister methods and the public events, which let it start, stop,
 * disconnect or release a camera before an update or driver switch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Threading;
using System.Management;
using System.Runtime.InteropServices;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.EventListener;
using SpinnakerNET.GUI.Forms;
using System.Runtime.ExceptionServices;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Interaction logic for CameraSelectionInternal.xaml
    /// </summary>
    internal partial class CameraSelectionInternal : UserControl, INotifyPropertyChanged, IDisposable
    {
        private const string U3V_VID = "vid_1e10";

        /// <summary>
        /// Raised after DisplayAllAdapters changes, once the rescan it triggers has been attempted,
        /// whether or not that rescan started or threw.
        /// </summary>
        public event Action OnSettingsChanged;
        /// <summary>
        /// The logger is keyed on the CameraSelectionControl type rather than this class, so every
        /// message from this control appears under that logger's name.
        /// </summary>
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CameraSelectionControl));

        /// <summary>
        /// Created once in the constructor. Its interfaces receive the arrival and removal
        /// listener, the discovery worker enumerates through it, and Dispatcher_ShutdownStarted
        /// disposes it and sets the field to null.
        /// </summary>
        private ManagedSystem _system;
        /// <summary>
        /// Top of the tree that each scan rebuilds. The tree binds to its Items sorted by Model,
        /// and the column sort handlers flatten it with GetAllChildren.
        /// </summary>
        private DeviceRecord _rootAdapter;
        /// <summary>
        /// Child of _rootAdapter that carries the ManagedSystem; every adapter record is created
        /// with it as parent, and a retry pass in worker_DoWork clears its Items.
        /// </summary>
        private DeviceRecord _rootSystem;
        /// <summary>
        /// Placeholder shown in rootContainer while a scan runs. When nothing is found it is
        /// rebuilt as the multi-line summary with its refresh and show-interfaces links.
        /// </summary>
        private TextBlock _message;
        private InterfaceEventListener _eventListener;
        /// <summary>
        /// Row colors saved by ApplyNewRowColors before it repaints rows alternately, keyed by
        /// record, so sortNone can restore them.
        /// </summary>
        private Dictionary<DeviceRecord, string> _colorDictionary;
        /// <summary>
        /// A deferred LINQ query, so every enumeration re-reads the current children in the chosen
        /// order instead of a snapshot.
        /// </summary>
        private IOrderedEnumerable<DeviceRecord> _sortedChildren;
        /// <summary>
        /// Replaced by each Force IP or firmware update run; the progress and message handlers
        /// always write to whichever bar is current.
        /// </summary>
        private CircularProgressBar _circularProgressBar;
        /// <summary>
        /// Host network interfaces, read on first use in MenuItem_Adapter_IPChange_Click and kept
        /// for every later call.
        /// </summary>
        private NetworkInterface[] _adapters;
        /// <summary>
        /// One firmware updater reused for every update. Path and Info are set just before it is
        /// queued to the thread pool, and its three events are wired once in the constructor.
        /// </summary>
        private FirmwareUpdateHelper _helper;
        /// <summary>
        /// Result text of the last firmware update; worker_ProgressChanged shows it above the
        /// reboot countdown.
        /// </summary>
        private string _firmwareUpdateMessage;
        /// <summary>
        /// Rebuilt by every RefreshCameraList before the worker starts, because worker_DoWork calls
        /// it to find USB devices bound to a third-party driver.
        /// </summary>
        private DeviceDriverControl _devDriverControl;
        /// <summary>
        /// The single discovery worker. Its IsBusy state is what blocks overlapping refreshes and
        /// what the arrival and removal handlers test before postponing a refresh.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// A Windows Forms timer, so Tick is raised through the message loop of the thread that
        /// created it, here the UI thread, and can touch controls directly.
        /// </summary>
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Record whose IsUpdating flag is cleared when the update finishes, and whose serial is
        /// reported if the update throws.
        /// </summary>
        private DeviceRecord _deviceSelectedForUpdate;
        /// <summary>
        /// 300 ms one-shot that ends the window in which the CurrentSelectedItem setter drops
        /// writes after a double click.
        /// </summary>
        private System.Windows.Forms.Timer _skipNextSingleClickTimer;
        /// <summary>
        /// Start time of the current scan; worker_RunWorkerCompleted logs the elapsed milliseconds
        /// from it.
        /// </summary>
        private DateTime _startRefreshTimeStamp;
        /// <summary>
        /// Interfaces fetched by the latest scan, filled on the worker thread.
        /// </summary>
        private List<IManagedInterface> _interfaceList;
        /// <summary>
        /// Device ID that a scan keeps looking for while _searchForCameraUponRefresh is set;
        /// compared with each camera's DeviceID during enumeration.
        /// </summary>
        private string _deviceIDToSearch;
        /// <summary>
        /// Holds the result for the last camera enumerated in a scan only, since each camera
        /// overwrites it.
        /// </summary>
        private bool _oryxDetected;
        /// <summary>
        /// Modal dialog opened when a record with a bad subnet is selected; the selection setter
        /// closes it when the selection is cleared while it is active.
        /// </summary>
        private CameraConfigurationDialog _cameraConfigDialog;

        /// <summary>
        /// When true, adapters with no cameras and no incompatible device are kept in the scan
        /// result too, so the tree is shown even without devices.
        /// </summary>
        private bool _displayAllAdapters = false;

        // These are specific to ORYX, which has an incompatible device attached to show the proper IP Address of the host
        private bool _camerasDetected = false; // when no cameras are detected but incompatible cameras are (such as ORYX), still show them
        /// <summary>
        /// Number of interfaces the system reported in the last scan, used in the summary text and
        /// the discovery log line.
        /// </summary>
        private int _interfaceCount = 0;

        /// <summary>
        /// Static, so every instance of the control and GetInterfaceLinkSpeedFromCamera share one
        /// list. The worker fills it with camera and incompatible-device records, the completion
        /// handler adds placeholders, and each refresh of any instance clears it.
        /// </summary>
        private static List<DeviceRecord> _cameraList = new List<DeviceRecord>();

        /// <summary>
        /// Adapter records received through progress reports on the UI thread; the completion
        /// handler gives each one without children a placeholder row.
        /// </summary>
        List<DeviceRecord> _adapterList = new List<DeviceRecord>();

        /// <summary>
        /// True from the start of a firmware update until the reboot countdown ends. While set,
        /// arrival and removal events are ignored, scroll bars are disabled, and the next scan
        /// first waits about 16 seconds.
        /// </summary>
        bool _updateInProgress = false;
        /// <summary>
        /// Set right after a double click; while true the CurrentSelectedItem setter discards every
        /// value, null included.
        /// </summary>
        bool _skipNextSingleClick = false;
        /// <summary>
        /// True from RefreshCameraList until its completion handler ends; timer_Tick returns at
        /// once, so neither postponed refreshes nor the streaming poll run during a scan.
        /// </summary>
        bool _skipUpdate = false;

        /// <summary>
        /// Timing lines for the latest scan. worker_DoWork clears and fills it on the worker
        /// thread, and GetDebugTimingInformation returns it.
        /// </summary>
        System.Text.StringBuilder timeProfilingResult = new StringBuilder();

        private bool m_isDisposed = false;

        /// <summary>
        /// Reset at the start of each scan pass and counted on the worker thread. The summary shows
        /// it only when it is above zero.
        /// </summary>
        int totalNumberOfIncompatibleDevices = 0;
        /// <summary>
        /// When true, the next scan repeats enumeration until _deviceIDToSearch is found or eight
        /// passes have run; the scan resets it so later scans run once.
        /// </summary>
        bool _searchForCameraUponRefresh = false;
        /// <summary>
        /// Serials queued by Force IP requests. After the next completed scan, each serial whose
        /// camera is found gets SavePersistentIPConfig once and is removed from the queue.
        /// </summary>
        List<string> _devicesToSavePersistentIP = new List<string>();
        /// <summary>
        /// Set by an arrival or removal event that found the worker busy; timer_Tick later decides
        /// whether the postponed refresh still runs.
        /// </summary>
        bool _refreshRequired = false;
        /// <summary>
        /// Serials from postponed arrival events; timer_Tick checks whether each one now appears in
        /// the camera list before deciding to rescan.
        /// </summary>
        List<string> _devicesRequestingRefresh = new List<string>();

        /// <summary>
        /// Shared persistent settings, read during discovery to decide whether the model info
        /// window is shown.
        /// </summary>
        PersistentSettings _settings = PersistentSettings.Instance;

        /// <summary>
        /// Finds the record whose serial equals the node's string value and returns the receive
        /// link speed read from its interface during the last scan. -1 means no record in the
        /// shared list has that serial, including while a refresh has emptied the list. A record
        /// whose interface node was unreadable keeps whatever value it held.
        /// </summary>
        public static long GetInterfaceLinkSpeedFromCamera(StringNode camSerialNum)
        {
            foreach (DeviceRecord camera in _cameraList)
            {
                if (camera.Serial == (string)camSerialNum)
                {
                    return camera.InterfaceReceiveLinkSpeed;
                }
            }
            return -1;
        }

        #region Command stuff


        //public for data binding in xaml file
        public System.Windows.Input.ICommand StopCommand
        {
            get
            {
                // A new RelayCommand is built on every read. It wraps the two methods below, so
                // its enabled state comes from _currentSelectedItem at the time it is queried.
                return new RelayCommand(StopCommandExecute, StopCommandCanExecute);
            }
        }
        public System.Windows.Input.ICommand SwitchDriverCommand
        {
            get
            {
                return new RelayCommand(SwitchDriverCommandExecute, SwitchDriverCommandCanExecute);
            }
        }
        public System.Windows.Input.ICommand UpdateFirmwareCommand
        {
            get
            {
                return new RelayCommand(UpdateFirmwareCommandExecute, UpdateFirmwareCommandCanExecute);
            }
        }
        public System.Windows.Input.ICommand GigEConfigureCommand
        {
            get
            {
                return new RelayCommand(GigEConfigureCommandExecute, GigEConfigureCommandCanExecute);
            }
        }
        /// <summary>
        /// Enabled for a good, non-streaming GigE camera with a camera object, or for a good GigE
        /// adapter with an interface. The execution routes through MenuItem_DeviceIPConfig_Click,
        /// which picks the camera or adapter dialog by whether the tree's selection has a camera
        /// object.
        /// </summary>
        bool GigEConfigureCommandCanExecute()
        {
            if (_currentSelectedItem == null)
            { // nothing is selected
                return false;
            }
            else if (_currentSelectedItem.IsStreaming)
            {
                return false;
            }
            else if (_currentSelectedItem.IsGigECamera && _currentSelectedItem.IsGood && _currentSelectedItem.CameraObject != null)
            {
                return true;
            }
            else if (_currentSelectedItem.IsGigEAdapter && _currentSelectedItem.IsGood && _currentSelectedItem.AdapterInterface != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        void GigEConfigureCommandExecute()
        {
            MenuItem_DeviceIPConfig_Click(this, null);
        }

        /// <summary>
        /// Only USB cameras with a camera object qualify. The execution path reads the tree's
        /// selection again and can also accept records that carry a driver element.
        /// </summary>
        bool SwitchDriverCommandCanExecute()
        {
            if (_currentSelectedItem == null || _currentSelectedItem.IsUSBCamera == false || _currentSelectedItem.CameraObject == null)
            {
                return false;
            }
            else
                return true;
        }
        void SwitchDriverCommandExecute()
        {
            MenuItem_SwitchDriver_Click(this, null);
        }

        /// <summary>
        /// Disabled while the record is updating, when it has no camera object, for adapters and
        /// bad records, and while the camera streams, so a stream has to be stopped before an
        /// update can start.
        /// </summary>
        bool UpdateFirmwareCommandCanExecute()
        {
            if (_currentSelectedItem == null)
            { // nothing is selected
                return false;
            }
            else if (_currentSelectedItem.IsUpdating == true)
            {
                return false;
            }
            else if (_currentSelectedItem.CameraObject == null)
            {
                return false;
            }
            else if (_currentSelectedItem.IsGood && _currentSelectedItem.IsAdapter == false)
            {
                if (_currentSelectedItem.CameraObject.IsStreaming() == true)
                {
                    return false;
                }
                else
                    return true;
            }
            else
            {
                return false;
            }
        }
        void UpdateFirmwareCommandExecute()
        {
            MenuItemUpdateFirmware_Click(this, null);
        }

        /// <summary>
        /// True only while a good selected camera streams. The execution raises OnDeviceStartStop,
        /// so the host does the actual stop; Command_StartStopCanExecute covers the opposite,
        /// not-streaming state.
        /// </summary>
        bool StopCommandCanExecute()
        {
            if (_currentSelectedItem == null)
            { // nothing is selected
                return false;
            }
            else if (_currentSelectedItem.IsAdapter == true)
            {
                return false;
            }
            else if ((_currentSelectedItem.IsGigECamera || _currentSelectedItem.IsUSBCamera) && _currentSelectedItem.IsGood && _currentSelectedItem.CameraObject != null)
            {
                if (_currentSelectedItem.CameraObject.IsStreaming() == true)
                {
                    return true;
                }
                else
                    return false;
            }
            else
            {
                return false;
            }
        }
        void StopCommandExecute()
        {
            MenuItemStartStop_Click(this, null);
        }

        /// <summary>
        /// Routed-command side of start: enabled only when a host start/stop handler is registered
        /// and the selected good camera is initialized and not streaming. Either camera call throws
        /// once the device is gone, which simply disables the command.
        /// </summary>
        void Command_StartStopCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if ((_currentSelectedItem == null) || OnDeviceStartStop == null)
            { // nothing is selected
                e.CanExecute = false;
            }
            else if (_currentSelectedItem.IsAdapter == true || _currentSelectedItem.IsSystem == true)
            {
                e.CanExecute = false;
            }
            else if ((_currentSelectedItem.IsGigECamera || _currentSelectedItem.IsUSBCamera) && _currentSelectedItem.IsGood && _currentSelectedItem.CameraObject != null)
            {
                try
                {
                    if (_currentSelectedItem.CameraObject.IsStreaming() == true || _currentSelectedItem.CameraObject.IsInitialized() == false)
                    {
                        e.CanExecute = false;
                    }
                    else
                    {
                        e.CanExecute = true;
                    }
                }
                catch
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = false;
            }
        }
        /// <summary>
        /// Enabled whenever the tree has a selection; Menu_Copy_Click itself returns without
        /// copying when the record has neither a camera nor an interface.
        /// </summary>
        void CommandBinding_CanToolbarCopyPropertyCommandExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DeviceTreeView != null && DeviceTreeView.SelectedItem != null;
        }

        /// <summary>
        /// Same rules as Command_StartStopCanExecute, applied on the preview (tunnelling) pass of
        /// the routed CanExecute event.
        /// </summary>
        void CommandBinding_StartStopPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if ((_currentSelectedItem == null) || OnDeviceStartStop == null)
            { // nothing is selected
                e.CanExecute = false;
            }
            else if (_currentSelectedItem.IsAdapter == true || _currentSelectedItem.IsSystem == true)
            {
                e.CanExecute = false;
            }
            else if ((_currentSelectedItem.IsGigECamera || _currentSelectedItem.IsUSBCamera) && _currentSelectedItem.IsGood && _currentSelectedItem.CameraObject != null)
            {
                try
                {
                    if (_currentSelectedItem.CameraObject.IsStreaming() == true || _currentSelectedItem.CameraObject.IsInitialized() == false)
                    {
                        e.CanExecute = false;
                    }
                    else
                    {
                        e.CanExecute = true;
                    }
                }
                catch
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = false;
            }
        }

        void CommandBinding_CopyPropertyPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DeviceTreeView != null && DeviceTreeView.SelectedItem != null;
        }

        /// <summary>
        /// Enabled only when the selected record's camera is initialized and a host disconnect
        /// handler exists. The cast throws if the tree's selection is not a DeviceRecord, which
        /// also disables the command.
        /// </summary>
        void CommandBinding_CanDisconnectCommandExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool deviceSelected = DeviceTreeView != null && DeviceTreeView.SelectedItem != null;

            if (deviceSelected)
            {
                try
                {
                    DeviceRecord item = (DeviceRecord)DeviceTreeView.SelectedItem;
                    if (item != null && item.CameraObject != null && item.CameraObject.IsInitialized() && OnDeviceDisconnectCommandExecuted != null)
                    {
                        e.CanExecute = true;
                        return;
                    }
                    e.CanExecute = false;
                    return;
                }
                catch (Exception)
                {
                    e.CanExecute = false;
                    return;
                }
            }
            e.CanExecute = false;
        }

        /// <summary>
        /// Preview pass of the same disconnect check, with identical rules.
        /// </summary>
        void CommandBinding_DisconnectPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool deviceSelected = DeviceTreeView != null && DeviceTreeView.SelectedItem != null;

            if (deviceSelected)
            {
                try
                {
                    DeviceRecord item = (DeviceRecord)DeviceTreeView.SelectedItem;
                    if (item != null && item.CameraObject != null && item.CameraObject.IsInitialized() && OnDeviceDisconnectCommandExecuted != null)
                    {
                        e.CanExecute = true;
                        return;
                    }
                    e.CanExecute = false;
                    return;
                }
                catch (Exception)
                {
                    e.CanExecute = false;
                    return;
                }
            }
            e.CanExecute = false;
        }
        void CommandBinding_DisconnectCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }

        /// <summary>
        /// Builds the event arguments from the tree's selection and raises the host's disconnect
        /// handler at ApplicationIdle priority, so the click returns before the host works. The
        /// wait cursor is cleared in finally even when the handler throws.
        /// </summary>
        void disconnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (OnDeviceDisconnectCommandExecuted != null)
            {
                DeviceRecord selectedDevice; try { selectedDevice = (DeviceRecord)DeviceTreeView.SelectedItem; } catch (Exception) { return; }
                if (selectedDevice == null || selectedDevice.CameraObject == null) return;
                if (CurrentSelectedItem != null)
                {
                    Notice(log, String.Format("[SN:{0} Disconnecting Device", CurrentSelectedItem.Serial));
                }
                else
                {
                    Notice(log, "Disconnecting Device");
                }

                CameraSelectionWindow.DeviceEventArgs args = new CameraSelectionWindow.DeviceEventArgs();
                // Anything that is neither an adapter nor the system record counts as a camera
                // here.
                args.IsCamera = !selectedDevice.IsAdapter && !selectedDevice.IsSystem;
                args.Interface = selectedDevice.AdapterInterface;
                args.Camera = selectedDevice.CameraObject;
                args.IsSystem = selectedDevice.IsSystem;
                args.System = selectedDevice.SystemObject;

                this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            OnDeviceDisconnectCommandExecuted(this, args);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Problem disconnecting device.", ex);
                        }
                        finally
                        {
                            System.Windows.Input.Mouse.OverrideCursor = null;
                        }
                    }), DispatcherPriority.ApplicationIdle);
            }
        }
        #endregion


        // implement interface function to allow dispose pattern
        // Dispose pattern: http://stackoverflow.com/questions/538060/proper-use-of-the-idisposable-interface
        // https://msdn.microsoft.com/en-us/library/fs2xkftw.aspx
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does work. It stops the polling timer, unregisters the interface
        /// events and disposes every camera object and the system once, and the flag blocks repeat
        /// calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // The timer is stopped first so timer_Tick cannot poll cameras that are about
                    // to be disposed.
                    _timer.Stop();
                    // Listeners are removed from the interfaces before Dispatcher_ShutdownStarted
                    // disposes the cameras and the system that own them.
                    foreach (IManagedInterface iface in _system.GetInterfaces())
                    {
                        iface.UnregisterEvent(_eventListener);
                    }
                    Dispatcher_ShutdownStarted(this, null);
                }
                m_isDisposed = true;
            }
        }

        public bool IsFirmwareUpdateInProgress
        {
            get { return _updateInProgress; }
            set
            {
                // Scroll bars are disabled while an update runs and return to Auto when the flag
                // is cleared by the reboot countdown.
                this._updateInProgress = value; rootContainer.HorizontalScrollBarVisibility = _updateInProgress ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto; rootContainer.VerticalScrollBarVisibility = _updateInProgress ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }
        }

        /// <summary>
        /// The setter ignores its value and only raises PropertyChanged, which makes bindings
        /// re-read this getter; UpdateTooltips writes an empty string to trigger that. The text
        /// names the model when the selection has a camera or an interface, and falls back to
        /// generic text otherwise.
        /// </summary>
        public string CopyButtonTooltip
        {
            get
            {
                DeviceRecord deviceRecord;
                try
                {
                    deviceRecord = (DeviceRecord)DeviceTreeView.SelectedItem;
                }
                catch (Exception)
                {
                    return "Copy device properties to clipboard";
                }
                if (deviceRecord == null || (deviceRecord.CameraObject == null && deviceRecord.AdapterInterface == null))
                {
                    return "Copy device properties to clipboard";
                }
                else
                {
                    return String.Format("Copy {0} properties to clipboard", deviceRecord.Model);
                }

            }
            set { NotifyPropertyChanged("CopyButtonTooltip"); }
        }

        /// <summary>
        /// Same pattern as CopyButtonTooltip: writing any value re-raises PropertyChanged and the
        /// getter builds the text from the current tree selection.
        /// </summary>
        public string PropertyButtonTooltip
        {
            get
            {
                DeviceRecord deviceRecord;
                try
                {
                    deviceRecord = (DeviceRecord)DeviceTreeView.SelectedItem;
                }
                catch (Exception)
                {
                    return "Display device property information";
                }
                if (deviceRecord == null || (deviceRecord.CameraObject == null && deviceRecord.AdapterInterface == null))
                {
                    return "Display device property information";
                }
                else
                {
                    return String.Format("Show {0} properties", deviceRecord.Model);
                }

            }
            set { NotifyPropertyChanged("PropertyButtonTooltip"); }
        }

        public bool DisplayAllAdapters
        {
            get
            {
                return _displayAllAdapters;
            }
            set
            {
                _displayAllAdapters = value;
                NotifyPropertyChanged("DisplayAllAdapters");
                try
                {
                    // Any scan error is swallowed so the change still reaches OnSettingsChanged.
                    // If the worker is busy, RefreshCameraList does nothing and the new setting
                    // only shows on the next scan.
                    RefreshCameraList();
                }
                catch (Exception)
                {
                }

                if (OnSettingsChanged != null)
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Backing field. The completion handler writes it directly when restoring a selection
        /// after a scan, which skips the setter's dialog and OnDeviceClicked.
        /// </summary>
        DeviceRecord _currentSelectedItem;
        public DeviceRecord CurrentSelectedItem
        {
            get
            {
                return _currentSelectedItem;
            }
            set
            {
                // Clearing the selection closes an open configuration dialog for the previous
                // record.
                if (value == null && _cameraConfigDialog != null && _cameraConfigDialog.IsActive == true)
                {
                    _cameraConfigDialog.Close();
                }
                // During the 300 ms after a double click every write is dropped, including null,
                // so selection writes from the same clicks neither change the selection nor raise
                // OnDeviceClicked.
                if (_skipNextSingleClick)
                {
                }
                else
                {
                    _currentSelectedItem = value;

                    // A bad-subnet record opens the configuration dialog modally instead of
                    // raising OnDeviceClicked, and no PropertyChanged is raised for it.
                    if (value != null && value.BadSubnet)
                    {
                        _cameraConfigDialog = new CameraConfigurationDialog(this);
                        _cameraConfigDialog.ShowDialog();
                    }
                    else
                    {
                        if (this.OnDeviceClicked != null && _currentSelectedItem != null)
                        {
                            // Example: serial 123 and model M log "M [SN:123]" selected; an empty
                            // serial logs only "M" selected.
                            log.Debug(String.Format("\"{1}{0}\" selected.",
                                                               string.IsNullOrEmpty(_currentSelectedItem.Serial) ? "" : String.Format(" [SN:{0}]", _currentSelectedItem.Serial),
                                                               _currentSelectedItem.Model));

                            CameraSelectionWindow.DeviceEventArgs args = new CameraSelectionWindow.DeviceEventArgs();
                            args.IsCamera = !_currentSelectedItem.IsAdapter && !_currentSelectedItem.IsSystem;
                            args.IsSystem = _currentSelectedItem.IsSystem;
                            args.Interface = _currentSelectedItem.AdapterInterface;
                            args.Camera = _currentSelectedItem.CameraObject;
                            args.System = _currentSelectedItem.SystemObject;

                            // Queued at ApplicationIdle so the host's handler runs after the
                            // current input and layout work finishes. Exceptions are logged rather
                            // than reaching the dispatcher.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        OnDeviceClicked(this, args);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error("Problem executing single click event.", ex);
                                    }
                                }), DispatcherPriority.ApplicationIdle);
                        }

                        NotifyPropertyChanged("CurrentSelectedItem");
                    }
                }
            }
        }

        public event CameraSelectionWindow.DeviceDoubleClickedEventHandler OnDeviceDoubleClicked;
        public event CameraSelectionWindow.DeviceClickedEventHandler OnDeviceClicked;
        /// <summary>
        /// These handlers are private; the host attaches and detaches them only through the
        /// Register and Unregister methods, and every raise site checks for null first.
        /// </summary>
        event CameraSelectionWindow.DeviceStartStopEventHandler OnDeviceStartStop;
        event CameraSelectionWindow.DeviceDisconnectEventHandler OnDeviceDisconnectCommandExecuted;
        event CameraSelectionWindow.DeviceSelectedToConfigHandler OnDeviceSelectedToConfig;
        event CameraSelectionWindow.DeviceFirmwareUpdateEventHandler OnDeviceFirmwareUpdateStarting;
        event CameraSelectionWindow.DeviceFirmwareUpdateEventHandler OnDeviceFirmwareUpdateFinished;
        event CameraSelectionWindow.DeviceDriverSwitchEventHandler OnDeviceDriverSwitchStarting;
        event CameraSelectionWindow.DeviceDriverSwitchEventHandler OnDeviceDriverSwitchFinished;

        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public CameraSelectionInternal()
        {
            // Runs first because every named element used below comes from the XAML.
            InitializeComponent();

            // This registers this contorl instance into the context,
            // in case many instances of the control are used in the application
            log4net.ThreadContext.Properties["controlid"] = "CameraSelectionControl";


            // Menus and toolbar items are pointed at this control explicitly so their bindings to
            // the command and tooltip properties resolve here.
            treeGrid.ContextMenu.DataContext = this;
            ShowAllAdapterMenuItem.DataContext = this;

            toolbarShowAllAdaptersButton.DataContext = this;
            ToolbarMenuItemStop.DataContext = this;
            ToolbarmenuSwitchDriver.DataContext = this;
            ToolbarMenuItemUpdateFirmware.DataContext = this;
            btnGigeConfigure.DataContext = this;
            disconnectButton.DataContext = this;

            // Polls streaming state and postponed refreshes every 1200 ms from construction on.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 1200;
            _timer.Tick += new EventHandler(timer_Tick);
            _timer.Enabled = true;
            // Created stopped; DeviceTreeView_MouseDoubleClick starts it and its Tick handler
            // stops it again.
            _skipNextSingleClickTimer = new System.Windows.Forms.Timer();
            _skipNextSingleClickTimer.Interval = 300;
            _skipNextSingleClickTimer.Tick += new EventHandler(_skipNextSingleClickTimer_Tick);


            _message = new TextBlock();
            _message.Text = "Please wait...scanning for devices";
            // The shared context menu for the message starts hidden and is shown only together
            // with the "0 device detected" summary.
            ContextMenu messageTextChildContextMenu = (ContextMenu)TryFindResource("textBlockContextMenu");
            messageTextChildContextMenu.DataContext = this;
            _message.ContextMenu = messageTextChildContextMenu;
            _message.ContextMenu.Visibility = Visibility.Collapsed;


            if (_system == null)
            {
                _system = new ManagedSystem();
            }

            // ReportProgress carries both adapter records and reboot countdown steps from the
            // worker to the UI thread.
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.DoWork += worker_DoWork;
            _worker.ProgressChanged += worker_ProgressChanged;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;


            // The helper's callbacks arrive on the update's thread-pool thread; each handler posts
            // its UI work to the dispatcher.
            _helper = new FirmwareUpdateHelper();
            _helper.ProgressChanged += UpdateHelper_ProgressChanged;
            _helper.ReceiveUpdatorMessage += UpdateHelper_ReceiveUpdatorMessage;
            _helper.UpdatedCompleted += UpdateHelper_UpdatedCompleted;
            _colorDictionary = new Dictionary<DeviceRecord, string>();

            this.Loaded += UserControl_Loaded;

            // The context menu is not in the control's visual tree, so it is given the control's
            // name scope to let names from the XAML resolve inside it.
            NameScope.SetNameScope(this.DeviceTreeViewContextMenu, NameScope.GetNameScope(this));

            // Arrival and removal callbacks come from the library's event thread; both handlers
            // forward their work to the dispatcher.
            _eventListener = new InterfaceEventListener();
            _eventListener.DeviceArrivalHandler += new InterfaceEventListener.DeviceArrival(OnDeviceArrival);
            _eventListener.DeviceRemovalHandler += new InterfaceEventListener.DeviceRemoval(OnDeviceRemoval);

            // Only interfaces present at construction get the listener.
            foreach (IManagedInterface iface in _system.GetInterfaces())
            {
                iface.RegisterEvent(_eventListener);
            }
            // Cameras and the system are also disposed when the dispatcher shuts down, even if
            // Dispose is never called.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            // Called last because it needs the worker, the message block, the context menu and the
            // driver control factory set up above.
            RefreshCameraList();
        }

        /// <summary>
        /// Disposes every camera object in the shared list before the system that produced them,
        /// then sets _system to null so the system is disposed once.
        /// </summary>
        void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            if (_cameraList != null && _cameraList.Count > 0)
            {
                foreach (DeviceRecord camera in _cameraList)
                {
                    if (camera.CameraObject != null)
                    {
                        camera.CameraObject.Dispose();
                    }
                }
            }
            if (_system != null)
            {
                _system.Dispose();
                _system = null;
            }
        }

        public string GetDebugTimingInformation()
        {
            // Returns the timings of the latest scan only, since worker_DoWork clears the builder
            // when it starts.
            return timeProfilingResult.ToString();
        }

        private void _skipNextSingleClickTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: stops itself so the selection setter is reopened exactly once per double
            // click.
            _skipNextSingleClickTimer.Stop();
            _skipNextSingleClick = false;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        internal void SetToolBarVisibility(bool visible)
        {
            if (visible)
            {
                toolbartray.Visibility = Visibility.Visible;
            }
            else
            {
                toolbartray.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fires every 1200 ms on the UI thread. A refresh postponed while the worker was busy only
        /// runs if a device that asked for it is still missing from the list, or if no serial was
        /// recorded (a removal). Otherwise the request is dropped. In both cases this tick skips the
        /// streaming poll.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            if (_skipUpdate)
            {
                return;
            }
            try
            {
                // Only once the worker has finished; while it is busy the postponed request waits
                // for a later tick.
                if (_refreshRequired && !_worker.IsBusy)
                {
                    _refreshRequired = false;

                    // look for devices requesting refresh, which is due to device arrival event ( from somewhere), here we try to make sure that it was reflected in the list
                    bool refreshForInvalidCameraObjectRequired = _devicesRequestingRefresh.Count == 0;
                    foreach (string serial in _devicesRequestingRefresh)
                    {
                        if (_cameraList.Find(item => item.Serial == serial) == null)
                        {
                            refreshForInvalidCameraObjectRequired = true;
                            break;
                        }
                    }
                    // The serials are dropped whether or not a rescan runs, so each postponed
                    // request is judged once.
                    _devicesRequestingRefresh.Clear();
                    if (refreshForInvalidCameraObjectRequired)
                    {
                        RefreshCameraList();
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex);
            }

            // Monitor camera streaming state
            try
            {
                // Compares each record's cached IsStreaming with the camera and, on a change, asks
                // WPF to requery all commands so Stop, Start and Update Firmware follow the
                // stream. A camera that throws ends the poll for the rest of the list on this
                // tick; the next tick tries again.
                if (_cameraList != null && _cameraList.Count > 0)
                {
                    foreach (DeviceRecord camera in _cameraList)
                    {
                        if (camera.CameraObject != null)
                        {
                            if (camera.IsStreaming != camera.CameraObject.IsStreaming())
                            {
                                camera.IsStreaming = camera.CameraObject.IsStreaming();
                                CommandManager.InvalidateRequerySuggested();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Register and Unregister pairs below only add or remove delegates, but whether a
        /// handler is present changes behavior: start/stop and disconnect menu items hide without
        /// one, and firmware update or driver switch falls back to a warning box when the camera is
        /// in use.
        /// </summary>
        public void RegisterStartStopContextMenuEvent(CameraSelectionWindow.DeviceStartStopEventHandler handler)
        {
            OnDeviceStartStop += handler;
        }

        public void RegisterConfigureDeviceContextMenuEvent(CameraSelectionWindow.DeviceSelectedToConfigHandler handler)
        {
            OnDeviceSelectedToConfig += handler;
        }

        public void RegisterOnDeviceDisconnectCommandExecutedEvent(CameraSelectionWindow.DeviceDisconnectEventHandler handler)
        {
            OnDeviceDisconnectCommandExecuted += handler;
        }

        public void UnregisterStartStopContextMenuEvent(CameraSelectionWindow.DeviceStartStopEventHandler handler)
        {
            OnDeviceStartStop -= handler;
        }

        public void UnregisterConfigureDeviceContextMenuEvent(CameraSelectionWindow.DeviceSelectedToConfigHandler handler)
        {
            OnDeviceSelectedToConfig -= handler;
        }

        public void UnregisterOnDeviceDisconnectCommandExecutedEvent(CameraSelectionWindow.DeviceDisconnectEventHandler handler)
        {
            OnDeviceDisconnectCommandExecuted -= handler;
        }

        public void RegisterFirmwareUpdateStartingEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            OnDeviceFirmwareUpdateStarting += handler;
        }

        public void RegisterFirmwareUpdateFinishedEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            OnDeviceFirmwareUpdateFinished += handler;
        }

        public void UnregisterFirmwareUpdateStartingEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            OnDeviceFirmwareUpdateStarting -= handler;
        }

        public void UnregisterFirmwareUpdateFinishedEvent(CameraSelectionWindow.DeviceFirmwareUpdateEventHandler handler)
        {
            OnDeviceFirmwareUpdateFinished -= handler;
        }

        public void RegisterDriverSwitchStartingEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            OnDeviceDriverSwitchStarting += handler;
        }

        public void RegisterDriverSwitchFinishedEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            OnDeviceDriverSwitchFinished += handler;
        }

        public void UnregisterDriverSwitchStartingEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            OnDeviceDriverSwitchStarting -= handler;
        }

        public void UnregisterDriverSwitchFinishedEvent(CameraSelectionWindow.DeviceDriverSwitchEventHandler handler)
        {
            OnDeviceDriverSwitchFinished -= handler;
        }

        /// <summary>
        /// Runs on the library's event thread, so everything touching UI state is posted to the
        /// dispatcher. When the removed serial is the selected one the selection is cleared, which
        /// also closes an open configuration dialog.
        /// </summary>
        private void OnDeviceRemoval(ulong serialNumber)
        {
            log.Warn(String.Format("Device removal event received. [SN:{0}]", serialNumber.ToString()));
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_currentSelectedItem != null && serialNumber.ToString() == _currentSelectedItem.Serial)
                    {
                        CurrentSelectedItem = null;
                    }

                    // Commands are requeried because the removed camera may have been what enabled
                    // them.
                    CommandManager.InvalidateRequerySuggested();

                    if (this != null && _updateInProgress == false && _worker != null)
                    {
                        // While a scan runs, the first event only marks a postponed refresh with
                        // no serial, which timer_Tick treats as a forced rescan. If a refresh is
                        // already pending, the else branch calls RefreshCameraList, which does
                        // nothing while the worker is busy, leaving the pending refresh to cover
                        // this event.
                        if (_worker.IsBusy == true && _refreshRequired == false)
                        {
                            _refreshRequired = true;
                        }
                        else
                        {
                            RefreshCameraList();
                        }
                    }
                }), DispatcherPriority.Normal);
        }

        private void OnDeviceArrival(ulong serialNumber)
        {
            Notice(log, String.Format("Device arrival event received. [SN:{0}]", serialNumber.ToString()));

            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this != null && _updateInProgress == false && _worker != null)
                    {
                        // ignore the event if a firmware update is in progress
                        if (_worker.IsBusy == true && _refreshRequired == false)
                        {
                            _refreshRequired = true;
                            _devicesRequestingRefresh.Add(serialNumber.ToString());
                        }
                        else
                        {
                            RefreshCameraList();
                        }
                    }
                }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Starts a scan unless one is running, in which case the call does nothing. Before the
        /// worker starts it shows the wait message, empties the adapter and camera lists, resets
        /// the record counter and makes a new driver control, because the worker and completion
        /// handler rely on all of these. firmwareUpdateInProgress only keeps the wait cursor off.
        /// </summary>
        internal void RefreshCameraList(bool firmwareUpdateInProgress = false)
        {
            if (_worker.IsBusy == false)
            {
                log.Debug("Discovering devices...");

                // Stops timer_Tick from acting until worker_RunWorkerCompleted clears the flag.
                this._skipUpdate = true;

                // The tree's context menu stays hidden until the scan completes.
                DeviceTreeViewContextMenu.Visibility = Visibility.Collapsed;
                _startRefreshTimeStamp = DateTime.Now;
                _message.Text = "";
                rootContainer.Content = _message;
                // Unbinding the tree drops the old records, which the scan is about to replace.
                treeGrid.DataContext = null;
                _message.Text = "Please wait...";

                if (!firmwareUpdateInProgress)
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                }

                _adapterList.Clear();
                // _cameraList is static, so this also empties the list seen by other instances and
                // by GetInterfaceLinkSpeedFromCamera until the scan refills it.
                _cameraList.Clear();
                DeviceRecord.ResetDeviceCount();

                InitializeDeviceDriverControl();

                _startRefreshTimeStamp = DateTime.Now;
                _worker.RunWorkerAsync(_system);
            }
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            // A failed scan is shown as "0 device detected" with its refresh link.
            if (e.Error != null)
            {
                log.Error("Device discovery failed.", e.Error);
            }

            // Adapters reported without children get a placeholder row. It has an empty serial, so
            // the selection restore below skips it, and no camera object, so the streaming poll
            // and camera count pass it by.
            foreach (DeviceRecord adapter in _adapterList)
            {
                if (adapter.Items.Count == 0)
                {
                    DeviceRecord noDeviceFound = new DeviceRecord("No Devices Detected", "", "", true, adapter);
                    noDeviceFound.ShowContextMenu = false;
                    noDeviceFound.IsGigECamera = true;
                    // for filter driver enable/disable
                    noDeviceFound.CameraObject = null;
                    _cameraList.Add(noDeviceFound);
                }
            }

            // The tree is shown when at least one adapter was kept or all adapters are requested;
            // otherwise, or after an error, the summary message is built instead.
            if (e.Error == null && (_camerasDetected || _displayAllAdapters))
            {
                _message.ContextMenu.Visibility = Visibility.Collapsed;

                // re-populate the tree

                // Bind treeData to the built-in Root DeviceRecord so that it appears in the TreeView
                ObservableCollection<DeviceRecord> children = _rootAdapter.Items;

                // Sort the items using LINQ
                _sortedChildren = from child in children
                                  orderby child.Model
                                  select child;

                treeGrid.DataContext = _sortedChildren;
                rootContainer.Content = treeGrid;

                // If previous selection is now invalid, then clear selection
                if (CurrentSelectedItem != null)
                {
                    // Selection is matched by serial because every scan creates new records. The
                    // match is written to the backing field so no OnDeviceClicked is raised, and
                    // setting IsSelected marks it in the tree.
                    bool isSelectedStillInList = false;
                    foreach (DeviceRecord camera in _cameraList)
                    {
                        if (camera.Serial != "")
                        {
                            if (camera.Serial == CurrentSelectedItem.Serial)
                            {
                                isSelectedStillInList = true;
                                _currentSelectedItem = camera;
                                camera.IsSelected = true;
                            }
                        }
                    }
                    if (isSelectedStillInList == false)
                    {
                        // Going through the setter here clears the selection and closes a
                        // configuration dialog if one is active.
                        CurrentSelectedItem = null;
                    }
                }
            }
            else
            {
                // Example: 2 interfaces and 1 incompatible device give "0 device detected.", "1
                // incompatible device detected.", "2 interfaces detected.", then the
                // show-interfaces and refresh links. The incompatible line is added only when the
                // count is above zero, and the plural s appears for counts above one.
                _message.Text = "";
                Run run1 = new Run("0 device detected. ");
                Run run2 = new Run(String.Format("{0} interface{1} detected. ", _interfaceCount, _interfaceCount > 1 ? "s" : ""));
                Run run3 = new Run("Click Here");
                Run run4 = new Run(" to show interfaces.");
                Run run5 = new Run("Click Here");
                Run run6 = new Run(" to refresh.");
                Run run7 = new Run(String.Format("{0}", totalNumberOfIncompatibleDevices));
                Run run8 = new Run(String.Format(" incompatible device{0} detected.", totalNumberOfIncompatibleDevices > 1 ? "s" : ""));
                Hyperlink linkRunAll = new Hyperlink(run3);
                linkRunAll.Click += (eventSender, args) =>
                {
                    this.ShowAllAdapterMenuItem.IsChecked = true;
                };
                Hyperlink linkRunRefresh = new Hyperlink(run5);
                linkRunRefresh.Click += (eventSender, args) => RefreshCameraList();
                _message.HorizontalAlignment = HorizontalAlignment.Left;
                _message.Inlines.Add(run1);
                _message.Inlines.Add(Environment.NewLine);

                if (totalNumberOfIncompatibleDevices > 0)
                {
                    _message.Inlines.Add(run7);
                    _message.Inlines.Add(run8);
                    _message.Inlines.Add(Environment.NewLine);
                }
                _message.Inlines.Add(run2);
                _message.Inlines.Add(Environment.NewLine);
                _message.Inlines.Add(linkRunAll);
                _message.Inlines.Add(run4);
                _message.Inlines.Add(Environment.NewLine);
                _message.Inlines.Add(linkRunRefresh);
                _message.Inlines.Add(run6);
                _message.Inlines.Add(Environment.NewLine);
                _message.ContextMenu.Visibility = Visibility.Visible;
            }
            DeviceTreeViewContextMenu.Visibility = Visibility.Visible;


            // The elapsed time runs from the stamp set just before RunWorkerAsync to the end of
            // the tree or message building.
            string timeElapsedString = (DateTime.Now - _startRefreshTimeStamp).TotalMilliseconds.ToString();
            timeProfilingResult.AppendLine(String.Format("Total Time: {0} ms", timeElapsedString));
            log.Debug(String.Format("Total time elapsed for device discovery: {0} ms", timeElapsedString));

            // count the number of attached video devices
            int cameraCount = 0;
            // Counts records with a camera object, so placeholders, incompatible devices and
            // third-party-driver devices are left out. Queued persistent-IP saves run here because
            // Force IP leads to new records and camera objects that only exist after this scan.
            foreach (DeviceRecord item in _cameraList)
            {
                if (item.CameraObject != null)
                {
                    cameraCount++;

                    // save persistent ip if requested
                    if (_devicesToSavePersistentIP.Find(serial => serial == item.Serial) != null)
                    {
                        SavePersistentIPConfig(item);
                        // Removing the serial makes the save happen once; a queued serial whose
                        // camera is not found stays queued for a later scan.
                        _devicesToSavePersistentIP.Remove(item.Serial);
                    }
                }
            }

            Notice(log, String.Format("Discovered {0} interface{2} and {1} compatible device{3}.", _interfaceCount, cameraCount,
                                _interfaceCount != 1 ? "s" : "",
                                cameraCount != 1 ? "s" : ""));

            // Timer ticks resume only after the list, the tree and the queued saves have been
            // handled.
            _skipUpdate = false;
        }

        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Two kinds of reports arrive here: reboot countdown steps and adapter records.
                // During an update, step i below 15 shows 15 minus i after the update message;
                // step 3 shows 12. Step 15 switches to the scanning text and ends the update
                // state, which re-enables the scroll bars. Adapter reports, all at 0, keep showing
                // the countdown text while the flag is still set.
                if (_updateInProgress)
                {
                    if (e.ProgressPercentage < 15)
                    {
                        _message.Text = String.Format("{2}{0}{0}Waiting 15 seconds to let device finish reboot...{1}",
                        Environment.NewLine, 15 - e.ProgressPercentage, _firmwareUpdateMessage);
                    }
                    else
                    {
                        _message.Text = String.Format("Please wait...scanning for devices");
                        IsFirmwareUpdateInProgress = false;
                    }
                }
                else
                {
                    _message.Text = String.Format("Please wait...scanning for devices");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            // Adapter records arrive as UserState; the Contains check keeps one adapter from being
            // added twice.
            DeviceRecord record = e.UserState as DeviceRecord;

            if ((record != null) && _adapterList != null && !_adapterList.Contains(record))
            {
                _adapterList.Add(record);
            }
        }

        ///
        /// DISCOVERY
        /// Retrieve camera interfaces and identify what devices are on each interface
        ///
        /// Important note. 
        /// " Under C++ exception can't be caught when the source and destination of the exception are
        ///   compiled with different versions of Visual Studio. (For example, try/catch block with
        ///   throw is compiled with Visual Studio 2010 and destination is compiled with Visual Studio
        ///   2012)"
        ///   
        /// "Use HandleProcessCorruptedStateExceptions"
        [HandleProcessCorruptedStateExceptions]
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            ManagedSystem managedSystem = e.Argument as ManagedSystem;
            // Puts up the scanning text before anything slow runs.
            bw.ReportProgress(0);

            // This while loop handles the situation where we are searching for
            // a specific camera (e.g. after updating ORYX firmware), but the camera
            // has not yet appeared in enumeration. In these cases, we will just 
            // try again a few times to see if it appears.
            bool specificCameraFound = false;

            // if we started a firmware update, this is to give the camera time to finish rebooting
            if (_updateInProgress)
            {
                // Sixteen one-second sleeps, about 16 seconds, reporting steps 0 to 15 so the UI
                // counts down while the camera reboots.
                for (int i = 0; i < 16; i++)
                {
                    Thread.Sleep(1000);
                    bw.ReportProgress(i);
                }
            }

            _camerasDetected = false; // reset this upfront
            timeProfilingResult.Clear();
            DateTime getInterfacesStartTime = DateTime.Now;

            // Retrieve list of all cameras that are connected
            _interfaceList = managedSystem.GetInterfaces();
            TimeSpan elapsedTime = (DateTime.Now - getInterfacesStartTime);
            _interfaceCount = _interfaceList.Count;
            // A fresh root pair is made for every scan, so records from earlier scans are no
            // longer reachable from the tree once it is rebound.
            _rootAdapter = new DeviceRecord("System", "", "", true, null);
            _rootAdapter.IsAdapter = true;
            _rootAdapter.IsSystem = false;
            _rootSystem = new DeviceRecord("System", "", "", false, _rootAdapter);
            _rootSystem.IsAdapter = false;
            _rootSystem.IsSystem = true;
            _rootSystem.SystemObject = managedSystem;

            timeProfilingResult.AppendLine(String.Format("Get Interfaces() took {0} ms", elapsedTime.TotalMilliseconds));
            log.Debug(String.Format("Obtaining interface list took {0} ms", elapsedTime.TotalMilliseconds));

            List<DeviceRecord> adapters = new List<DeviceRecord>();
            // Counts enumeration passes; with the check after the loop body it allows at most
            // eight passes while searching for a device.
            uint retries = 0; // how many tries to find our camera.
            totalNumberOfIncompatibleDevices = 0;

            do
            {
                foreach (IManagedInterface iface in _interfaceList)
                {
                    List<IManagedCamera> managedCameras = new List<IManagedCamera>();
                    DateTime startTime = DateTime.Now;
                    // A failing interface is logged and treated as having no cameras, so the
                    // remaining interfaces are still scanned.
                    try {
                        managedCameras = iface.GetCameras();
                    }
                    catch (Exception e1)
                    {
                        log.Error(String.Format("There was a problem querying interface {0}. Make sure no unsupported devices are connected to this interface", iface.ToString()), e1);
                    }
                    TimeSpan interval = (DateTime.Now - startTime);

                    // If there are no cameras on the interface, and we aren't showing all adapters, skip this adapter.
                    // BUT, we still need to see if the adapter is complaining about an incompatible device,
                    // as happens with the Oryx at the moment.
                    bool hasIncompatibleDevice = false;
                    // An adapter whose incompatible-device selector is available and writable is
                    // kept even with no cameras, so its incompatible devices can be listed.
                    try
                    {
                        INodeMap ifaceNodeMap = iface.GetTLNodeMap();
                        Integer node = ifaceNodeMap.GetNode<Integer>("IncompatibleDeviceSelector");
                        if (node.IsAvailable && node.IsWritable == true)
                        {
                            hasIncompatibleDevice = true;
                        }
                    }
                    catch (Exception)
                    {

                    }


                    if (managedCameras.Count == 0 && hasIncompatibleDevice == false && !_displayAllAdapters)
                    {
                        // Skip this adapter
                        continue;
                    }

                    // Any kept adapter marks the scan as having something to show, which makes the
                    // completion handler bind the tree rather than the summary.
                    _camerasDetected = true;

                    // Retrieve TL interface nodemap
                    INodeMap interfaceNodeMap = iface.GetTLNodeMap();

                    // Retrieve device information from node map
                    DeviceInformation ifaceDeviceInfo = new DeviceInformation(interfaceNodeMap, managedCameras.Count > 0);
                    // The timing line is recorded only if the builder's lock is free within 30 ms;
                    // otherwise the line is skipped instead of waiting.
                    if (Monitor.TryEnter(timeProfilingResult, 30))
                    {
                        timeProfilingResult.AppendLine(String.Format("Scanning {0} took {1} ms", ifaceDeviceInfo.InterfaceDisplayName, interval.TotalMilliseconds));
                        log.Debug(String.Format("Scanning {0} took {1} ms", ifaceDeviceInfo.InterfaceDisplayName, interval.TotalMilliseconds));
                        Monitor.Exit(timeProfilingResult);
                    }
                    DeviceRecord adapterRecord = new DeviceRecord(ifaceDeviceInfo.InterfaceDisplayName, "", "", true, _rootSystem);
                    adapterRecord.AdapterInterface = iface;
                    adapterRecord.IsAdapter = true;
                    // The interface type decides the GigE or USB flags. GigE adapters also copy
                    // IP, subnet, MAC and filter driver state, which devices on them later inherit
                    // or are compared against.
                    if (ifaceDeviceInfo.InterfaceType.ToLower() == "gev")
                    {
                        adapterRecord.IsGigE = true;
                        adapterRecord.IPAddress = ifaceDeviceInfo.GevInterfaceIPAddress;
                        adapterRecord.SubnetMask = ifaceDeviceInfo.GevInterfaceSubnetMask;
                        adapterRecord.MacAddress = ifaceDeviceInfo.GevInterfaceMacAddress;
                        adapterRecord.IsFilterDriverEnabled = ifaceDeviceInfo.FilterDriverStatus;
                    }
                    else if (ifaceDeviceInfo.InterfaceType.ToLower() == "usb3")
                    {
                        adapterRecord.IsUSB = true;
                    }
                    // check any incompatible device
                    try
                    {
                        Integer incompatibleDeviceCountNode = interfaceNodeMap.GetNode<Integer>("IncompatibleDeviceCount");
                        Integer incompatibleDeviceSelectorNode = interfaceNodeMap.GetNode<Integer>("IncompatibleDeviceSelector");
                        //If node is available and we can read it, then cache the value.
                        if (incompatibleDeviceCountNode.IsAvailable && incompatibleDeviceCountNode.IsReadable
                            && incompatibleDeviceSelectorNode.IsAvailable && incompatibleDeviceSelectorNode.IsWritable)
                        {
                            // Each index is chosen by writing the selector, after which the ID and
                            // model nodes read that device's values. A failure at one index is
                            // logged and the loop moves on to the next.
                            for (int index = 0; index < incompatibleDeviceCountNode.Value; index++)
                            {
                                try
                                {
                                    incompatibleDeviceSelectorNode.Value = index;
                                    StringReg incompatibleDeviceIdNode = interfaceNodeMap.GetNode<StringReg>("IncompatibleDeviceID");
                                    StringReg incompatibleDeviceModelNameNode = interfaceNodeMap.GetNode<StringReg>("IncompatibleDeviceModelName");
                                    // The incompatible ID becomes the record's serial, and the
                                    // record carries the interface node map instead of a camera
                                    // object.
                                    DeviceRecord incompatibleDevice = new DeviceRecord(incompatibleDeviceModelNameNode.Value, incompatibleDeviceIdNode.Value, "", false, adapterRecord);
                                    incompatibleDevice.TLNodeMap = interfaceNodeMap;
                                    incompatibleDevice.CameraObject = null;
                                    incompatibleDevice.IsGigE = adapterRecord.IsGigE;
                                    incompatibleDevice.IsUSB = adapterRecord.IsUSB;
                                    incompatibleDevice.IsFilterDriverEnabled = adapterRecord.IsFilterDriverEnabled;
                                    try
                                    {
                                        if (incompatibleDevice.IsGigE)
                                        {
                                            incompatibleDevice.IsGigECamera = true;
                                            IInteger ip = interfaceNodeMap.GetNode<IInteger>("IncompatibleGevDeviceIPAddress");
                                            if (ip != null && ip.IsReadable)
                                            {
                                                if (BitConverter.IsLittleEndian)
                                                {
                                                    byte[] bytes = BitConverter.GetBytes((uint)ip.Value);
                                                    Array.Reverse(bytes);
                                                    incompatibleDevice.IPAddress = String.Join(".", bytes.Select(n => n.ToString()));
                                                }
                                                else
                                                {
                                                    incompatibleDevice.IPAddress = new IPAddress(BitConverter.GetBytes(ip.Value)).ToString();
                                                }
                                            }
                                            else
                                            {
                                                // An unreadable address is stored as N/A, which
                                                // makes the IPAddress.Parse below throw, so the
                                                // subnet comparison is skipped and BadSubnet keeps
                                                // its earlier value.
                                                incompatibleDevice.IPAddress = "N/A";
                                            }
                                            IInteger sub = interfaceNodeMap.GetNode<IInteger>("IncompatibleGevDeviceSubnetMask");
                                            if (sub != null && sub.IsReadable)
                                            {
                                                if (BitConverter.IsLittleEndian)
                                                {
                                                    byte[] bytes = BitConverter.GetBytes((uint)sub.Value);
                                                    Array.Reverse(bytes);
                                                    incompatibleDevice.SubnetMask = String.Join(".", bytes.Select(n => n.ToString()));
                                                }
                                                else
                                                {
                                                    incompatibleDevice.SubnetMask = new IPAddress(BitConverter.GetBytes(sub.Value)).ToString();
                                                }
                                            }
                                            IInteger mac = interfaceNodeMap.GetNode<IInteger>("IncompatibleGevDeviceMACAddress");
                                            if (mac != null && mac.IsReadable)
                                            {
                                                incompatibleDevice.MacAddress = UtilityClass.LongToMacAddressString(mac.Value);
                                            }

                                            // determine if subnet mismatch
                                            try
                                            {
                                                IPAddress iP = System.Net.IPAddress.Parse(incompatibleDevice.IPAddress);
                                                IPAddress iPNIC = System.Net.IPAddress.Parse(adapterRecord.IPAddress);
                                                IPAddress iPSubnetMask = System.Net.IPAddress.Parse(adapterRecord.SubnetMask);

                                                IPAddress networkAddress = GetNetworkAddress(iP, iPSubnetMask);
                                                IPAddress networkAddressNIC = GetNetworkAddress(iPNIC, iPSubnetMask);

                                                if (!networkAddress.Equals(networkAddressNIC))
                                                {
                                                    incompatibleDevice.BadSubnet = true;
                                                }
                                                else
                                                {
                                                    incompatibleDevice.BadSubnet = false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                log.Debug(ex);
                                            }
                                        }
                                        else
                                        {
                                            incompatibleDevice.IsUSBCamera = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Debug(ex);
                                    }

                                    // A record whose model is Updater is flagged as an updater
                                    // only when its subnet is reachable.
                                    if (!incompatibleDevice.BadSubnet)
                                    {
                                        if (incompatibleDevice.Model == "Updater")
                                        {
                                            incompatibleDevice.IsUpdater = true;
                                        }
                                    }
                                    incompatibleDevice.IsIncompatible = true;
                                    // Counted after the record is fully built, so a device that
                                    // failed at its index is not counted.
                                    totalNumberOfIncompatibleDevices += 1;
                                }
                                catch (Exception e1)
                                {
                                    log.Debug(String.Format("{0} - Problem enumerating incompatible device at index {1}.", ifaceDeviceInfo.InterfaceDisplayName, index), e1);
                                }
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        log.Debug("Problem querying incompatible device.", e1);
                    }

                    ///
                    /// Verbose information is not tied to interfaces.
                    ///

                    if (managedCameras.Count > 0)
                    {
                        // Retrieve TL device nodemap; discover mandatory data
                        foreach (IManagedCamera camera in managedCameras)
                        {
                            try
                            {
                                // there are times when Nodemap throws an exception
                                //  another application is using the camera

                                // Display serial number
                                INodeMap nodeMap = camera.GetTLDeviceNodeMap();

                                DeviceInformation cameraDeviceInfo = new DeviceInformation(nodeMap);

                                // Finding the searched ID lets the retry loop stop after this
                                // pass.
                                if (cameraDeviceInfo.DeviceID == _deviceIDToSearch)
                                {
                                    specificCameraFound = true;
                                }

                                // The device ID becomes the record's serial, which later drives
                                // selection restore, persistent-IP saving, removal handling and
                                // the link-speed lookup.
                                DeviceRecord device = new DeviceRecord(cameraDeviceInfo.DeviceModelName,
                                                                       cameraDeviceInfo.DeviceID, "", false, adapterRecord);
                                device.FirmwareVersion = cameraDeviceInfo.DeviceFirmwareVersion;

                                if (cameraDeviceInfo.DeviceTLType.ToLower() == "gev")
                                {
                                    device.IsGigECamera = true;
                                    device.IPAddress = cameraDeviceInfo.GevDeviceIPAddress;
                                    device.SubnetMask = cameraDeviceInfo.GevDeviceSubnetMask;
                                    device.MacAddress = cameraDeviceInfo.GevDeviceMacAddress;
                                    device.IsFilterDriverEnabled = adapterRecord.IsFilterDriverEnabled;
                                    // With the filter driver enabled, no access or read-only
                                    // access counts as a bad subnet, and the device's own
                                    // wrong-subnet flag is ORed in when readable.
                                    if (device.IsFilterDriverEnabled)
                                    {
                                        AccessMode accessMode = camera.GetAccessMode();
                                        device.BadSubnet = ((accessMode == AccessMode.NoAccess || accessMode == AccessMode.ReadOnly));

                                        // The access mode will still be read-write, so we want to check if the wrong
                                        // subnet was detected on the filter driver. We check the filter driver because
                                        // the camera will request persistent IP rather than DHCP only if it gets read-write
                                        IBool wrongSubnet = nodeMap.GetNode<IBool>("GevDeviceIsWrongSubnet");
                                        if (wrongSubnet != null && wrongSubnet.IsReadable)
                                        {
                                            device.BadSubnet = device.BadSubnet || wrongSubnet.Value;
                                        }
                                    }

                                    // some cameras may not have the link speed property
                                    try
                                    {
                                        IInteger linkSpeed = nodeMap.GetNode<IInteger>("DeviceLinkSpeed");
                                        if (linkSpeed != null && linkSpeed.IsReadable)
                                        {
                                            device.LinkSpeed = linkSpeed.Value.ToString();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Debug(ex);
                                    }

                                    // some cameras may not have the link speed property
                                    IInteger receiveLinkSpeed = interfaceNodeMap.GetNode<IInteger>("GevInterfaceReceiveLinkSpeed");
                                    if (receiveLinkSpeed != null && receiveLinkSpeed.IsReadable)
                                    {
                                        device.InterfaceReceiveLinkSpeed = receiveLinkSpeed.Value;
                                    }
                                }
                                else
                                {
                                    device.IsUSBCamera = true;
                                    try
                                    {
                                        IInteger linkSpeed = nodeMap.GetNode<IInteger>("DeviceCurrentSpeed");
                                        if (linkSpeed != null && linkSpeed.IsReadable)
                                        {
                                            device.LinkSpeed = linkSpeed.Value.ToString();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Debug(ex);
                                    }
                                }

                                // The updater flag is read only for devices on a reachable subnet.
                                if (!device.BadSubnet)
                                {
                                    IBool isUpdater = nodeMap.GetNode<IBool>("DeviceIsUpdater");
                                    if (isUpdater != null && isUpdater.IsReadable)
                                    {
                                        if (isUpdater.Value)
                                        {
                                            device.IsUpdater = true;
                                        }
                                    }
                                }

                                // When the node is readable and false, the camera stays listed but
                                // is marked incompatible.
                                IBool melremexProtocol = nodeMap.GetNode<IBool>("DeviceU3VProtocol");
                                if (melremexProtocol != null && melremexProtocol.IsReadable)
                                {
                                    if (!melremexProtocol.Value)
                                    {
                                        device.IsIncompatible = true;
                                    }
                                }

                                // Only here is the camera object attached and the record added to
                                // the shared list, so a failure above leaves the camera out of the
                                // list.
                                device.CameraObject = camera;
                                _cameraList.Add(device);

                                Notice(log, String.Format("\"{1}{0}\" has been detected on \"{2}\".",
                                   string.IsNullOrEmpty(device.Serial) ? "" : String.Format(" [SN:{0}]", device.Serial),
                                   device.Model, device.parent.Model));

                                // When the upper-cased model contains the checked string and the
                                // setting allows it, an info window is opened on the UI thread;
                                // Invoke is synchronous, so the worker waits until the window has
                                // been created and shown.
                                _oryxDetected = device.Model.ToUpper().Contains("ORYX");
                                if (_oryxDetected)
                                {
                                    if (_settings.CameraSelectionControlPersistentSettings.ShowOryxInfo)
                                    {
                                        Application.Current.Dispatcher.Invoke((System.Action)(() =>
                                    {
                                        OryxInfoWindow oryxInfo = new OryxInfoWindow();
                                        oryxInfo.Show();
                                    }));
                                    }
                                }
                            }
                            catch (SpinnakerException ex)
                            {
                                // Failures for one camera are logged with the adapter's name and
                                // the next camera is tried.
                                log.Error(String.Format("Error enumerating device on {0}: {1}", adapterRecord.Model, ex.Message));
                            }
                            catch (Exception ex)
                            {
                                log.Error(String.Format("Error enumerating device on {0}: {1}", adapterRecord.Model, ex.Message));
                            }
                        }

                    }

                    // Add adapter and its cameras to adapter list
                    if (adapterRecord != null)
                    {
                        adapters.Add(adapterRecord);
                    }

                }

                // if our searched camera wasn't found.
                if (((++retries) > 7) || specificCameraFound || _searchForCameraUponRefresh == false)
                {
                    // Example: while searching for a missing device, retries reaches 8 on the
                    // eighth pass and the loop stops; without a search, or once the device is
                    // found, it stops after the first matching pass. The search flag is reset so
                    // later scans run once.
                    _searchForCameraUponRefresh = false;
                    break;
                }

                // Clear out everything and try again.
                adapters.Clear();
                // A retry starts from empty lists, so each pass rebuilds adapters, records and
                // counts from scratch.
                _cameraList.Clear();
                _rootSystem.Items.Clear();
                totalNumberOfIncompatibleDevices = 0;
            }
            while (_searchForCameraUponRefresh == true);
            // Report progress
            foreach (DeviceRecord adapter in adapters)
            {
                // Adapters are reported to the UI thread only after the final pass, so only that
                // pass's adapters reach _adapterList.
                bw.ReportProgress(0, adapter);
            }

            DateTime startTime2 = DateTime.Now;

            // Scan for 3rd party drivers. 
            Dictionary<string, SpinSwitchLibrary.DeviceElement> unknownDevices = _devDriverControl.FindU3VCamerasWith3rdPartyDriver();
            // The driver control used above was created on the UI thread by RefreshCameraList just
            // before the worker started.
            TimeSpan interval2 = (DateTime.Now - startTime2);

            timeProfilingResult.AppendLine(String.Format("Scanning for 3rd party devices took: {0}ms", interval2.TotalMilliseconds));
            log.Debug(String.Format("Scanning for 3rd party devices took: {0}ms", interval2.TotalMilliseconds));
            // Devices bound to another driver count as something to show, so the tree appears even
            // when no Spinnaker camera was found.
            if (unknownDevices.Count > 0)
            {
                _camerasDetected = true;
                List<SpinSwitchLibrary.DeviceElement> unassignedDevices = new List<SpinSwitchLibrary.DeviceElement>();

                foreach (KeyValuePair<string, SpinSwitchLibrary.DeviceElement> unknownDevice in unknownDevices)
                {
                    bool wasUnknownAssignedToAdapter = false;
                    //Find parent adapter
                    string parentDeviceId = _devDriverControl.FindParentAdapterID(unknownDevice.Key);

                    // if we found the parent interface
                    if (parentDeviceId.Length > 0)
                    {
                        // link the 3rdparty drivers to existing devices
                        foreach (DeviceRecord adapter in adapters)
                        {
                            // Only USB adapters can own these devices; an adapter matches when the
                            // parent ID contains its interface ID, ignoring case.
                            if (adapter.IsUSBAdapter == false)
                                continue;

                            // The adapter's node map is read again for each unknown device to get
                            // the interface ID.
                            DeviceInformation ifaceDeviceInfo = new DeviceInformation(adapter.AdapterInterface.GetTLNodeMap());

                            if (parentDeviceId.ToLower().Contains(ifaceDeviceInfo.InterfaceID.ToLower()))
                            {
                                wasUnknownAssignedToAdapter = true;
                                // The record gets the adapter as parent and the driver element for
                                // a later driver switch; it has no camera object and is not put in
                                // _cameraList.
                                DeviceRecord device = new DeviceRecord(unknownDevice.Value.device.Name, "", "", false, adapter);
                                Notice(log, String.Format("3rd-party device \"{0}\" has been detected.", unknownDevice.Value.device.Name));
                                device.IsUSBCamera = true;
                                device.WrongDriver = true;
                                device.DeviceElementObject = unknownDevice.Value;
                                break;
                            }
                        }
                    }

                    // if this device has not been assigned to an adapter
                    if (!wasUnknownAssignedToAdapter)
                    {
                        unassignedDevices.Add(unknownDevice.Value);
                    }
                }

                // if we have unknown devices to assign
                if (unassignedDevices.Count > 0)
                {
                    // Add unknown U3V devices to a separate category
                    DeviceRecord unknownU3VDeviceRoot = new DeviceRecord("Unknown U3V Devices", "", "", true, _rootSystem);
                    // Devices whose parent could not be matched are gathered under a separate USB
                    // root, reported to the UI thread as one more adapter.
                    unknownU3VDeviceRoot.IsAdapter = true;
                    unknownU3VDeviceRoot.IsUSB = true;


                    foreach (SpinSwitchLibrary.DeviceElement unassignedDevice in unassignedDevices)
                    {
                        DeviceRecord device = new DeviceRecord(unassignedDevice.device.Name, "", "", false, unknownU3VDeviceRoot);
                        Notice(log, String.Format("Unknown U3V devices \"{0}\" has been detected.", unassignedDevice.device.Name));
                        device.WrongDriver = true;
                        device.IsUSB = true;
                        device.IsUSBCamera = true;
                        device.DeviceElementObject = unassignedDevice;
                    }
                    bw.ReportProgress(0, unknownU3VDeviceRoot);
                }
            }
        }

        /// <summary>
        /// Finds the host network interface whose physical address contains the interface ID minus
        /// its first four characters. Both sides are lower-cased because PhysicalAddress.ToString
        /// gives upper-case hex without separators. Returns null when nothing matches; an ID
        /// shorter than four characters makes Remove throw.
        /// </summary>
        System.Net.NetworkInformation.NetworkInterface IdentifyNetworkInterface(NetworkInterface[] adapters, DeviceInformation interfaceInfo)
        {
            System.Net.NetworkInformation.NetworkInterface nic = null;

            // We trim off the first 4 characters as this is what is in the registry
            // which is what our library looks off of
            string registryMac = interfaceInfo.InterfaceID.Remove(0, 4);
            foreach (System.Net.NetworkInformation.NetworkInterface networkAdapter in adapters)
            {
                // Bluetooth appears to be skipped here because our library only grabs interfaces
                // with the _1 at the end which signifies an actual GigE/USB3 adapter
                if (networkAdapter.GetPhysicalAddress().ToString().ToLower().Contains(registryMac.ToLower()))
                {
                    nic = networkAdapter;
                    break;
                }
            }
            return nic;
        }

        #region Button clicks
        /// <summary>
        /// Handler for device copy-selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Menu_Copy_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch
            {
                return;
            }
            if (record == null || (record.CameraObject == null && record.AdapterInterface == null)) return;

            DevicePropertyWindow window = null;

            // The property window is built only to format text through ToString and is never
            // shown. Adapters use the interface node map; cameras use the device node map after
            // InvalidateNodes, so the copy holds freshly read values.
            if (record.IsAdapter)
            {
                window = new DevicePropertyWindow(record.AdapterInterface.GetTLNodeMap(), false);
            }
            else
            {
                INodeMap nodemap = record.CameraObject.GetTLDeviceNodeMap();
                nodemap.InvalidateNodes();
                window = new DevicePropertyWindow(nodemap, true);
            }

            try
            {
                //Put serial number + property to clipboard
                System.Windows.Clipboard.SetText(window.ToString());
            }
            catch (Exception ex)
            {
                log.Error("Error copying text to clipboard.", ex);
                // The failure is logged and rethrown as a new exception carrying the clipboard
                // error text, so the caller sees it.
                throw new Exception(String.Format("Error copying text to clipboard. {0}", ex.Message));
            }
        }
        /// <summary>
        /// Handler for device updater-selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemUpdater_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || record.CameraObject == null)
            {
                return;
            }

            // Same flow as MenuItemUpdateFirmware_Click, except that it raises the starting event
            // without checking afterwards whether the camera is still initialized, and shows no
            // in-use warning.
            if (OnDeviceFirmwareUpdateStarting != null)
            {
                CameraSelectionWindow.FirmwareUpdateEventArgs args = new CameraSelectionWindow.FirmwareUpdateEventArgs();
                args.IsStarting = true;
                args.IsFinished = false;
                args.ErrorMessage = "";
                args.Camera = record.CameraObject;
                OnDeviceFirmwareUpdateStarting(this, args);
            }


            ///
            /// Note, this procedure is redundant to what happens in the MenuItemUpdateFirmware_Click,
            /// we just preload the Updater with the firmware to make it easier for end-users (who
            /// would otherwise have to search for the .bin file)
            ///
            INodeMap nodeMapTLDevice = record.CameraObject.GetTLDeviceNodeMap();
            nodeMapTLDevice.InvalidateNodes();

            DeviceInformation deviceInfo = new DeviceInformation(nodeMapTLDevice);

            log.Debug(String.Format("{0}Performing firmware update",
            string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : String.Format(" [SN:{0}] ", deviceInfo.DeviceID)));

            FirmwareUpdateConfirmationDialog dialog = new FirmwareUpdateConfirmationDialog(deviceInfo);
            // The dialog is positioned relative to the control's screen position, a third of the
            // way across its width.
            Point topLeft = this.PointToScreen(new Point(0, 0));

            dialog.Left = topLeft.X + (this.ActualWidth / 3);
            dialog.Top = topLeft.Y - dialog.ActualHeight;
            dialog.ShowDialog();

            // A cancel in the dialog, or No in the warning box, returns with nothing changed.
            if (dialog.Cancelled == true) return;

            MessageBoxResult dialogResult = MessageBox.Show(
                String.Format("WARNING. {0}Do not connect or disconnect ANY cameras while updating firmware!{0}Continue?",
                Environment.NewLine), String.Format("Firmware Update Notice for {0}", deviceInfo.DeviceDisplayName), MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

            if (dialogResult == MessageBoxResult.No) return;


            // From here the control is disabled and IsFirmwareUpdateInProgress is set;
            // UpdateHelper_UpdatedCompleted re-enables it and starts the rescan.
            _deviceSelectedForUpdate = record;
            record.IsUpdating = true;
            record.FirmwareUpdateProgress = 0;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Loading firmware for {0} ({1})",
                                                               deviceInfo.DeviceModelName,
                                                               deviceInfo.DeviceID);
            rootContainer.Content = _circularProgressBar;
            _helper.Path = dialog.FilePath;
            _helper.Info = deviceInfo;
            this.IsEnabled = false;
            IsFirmwareUpdateInProgress = true;

            // Clearly it is not true we want to freeze the UI while performing the flash update...
            // Firmware is no good until it boots. (At least that is the theory, it takes some time)
            // In order to let the application rescan the camera (which is recognized as different
            // from the Firmware Updater application) we need to free the thread ASAP.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), _helper);
        }

        /// <summary>
        /// Handler for device property-selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Menu_Property_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch
            {
                return;
            }
            if (record == null || (record.CameraObject == null && record.AdapterInterface == null)) return;
            // Adapters show interface properties; cameras show device properties after
            // InvalidateNodes. The window opens non-modally, a third of the way across the
            // control.
            if (record.IsAdapter)
            {
                DevicePropertyWindow window = new DevicePropertyWindow(record.AdapterInterface.GetTLNodeMap(), false);

                Point topLeft = this.PointToScreen(new Point(0, 0));
                window.Left = topLeft.X + (this.ActualWidth / 3);
                window.Top = topLeft.Y - window.ActualHeight;
                window.Show();
            }
            else
            {
                INodeMap nodemap = record.CameraObject.GetTLDeviceNodeMap();
                nodemap.InvalidateNodes();
                DevicePropertyWindow window = new DevicePropertyWindow(nodemap, true);

                Point topLeft = this.PointToScreen(new Point(0, 0));
                window.Left = topLeft.X + (this.ActualWidth / 3);
                window.Top = topLeft.Y - window.ActualHeight;
                window.Show();
            }
        }
        ///END EVENT HANDLERS FOR DEVICE CONTEXT MENU
        #endregion

        #region EVENT HANDLER FOR TREEVIEW
        private void TreeViewItem_MouseRightButtonDown(object sender, MouseEventArgs e)
        {
            var treeviewItem = sender as TreeViewItem;
            if ((treeviewItem != null))
            {
                // SelectedItemChanged is unhooked while focus moves so right-click selection does
                // not run UpdateTooltips there. Focusing a tree item selects it, and Handled keeps
                // the enclosing tree items, which get the same bubbling event, from taking focus
                // instead.
                DeviceTreeView.SelectedItemChanged -= DeviceTreeView_SelectedItemChanged;
                treeviewItem.Focus();
                DeviceTreeView.SelectedItemChanged += DeviceTreeView_SelectedItemChanged;
                e.Handled = true;
            }
        }
        // Mouse single click
        private void DeviceTreeView_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            DeviceRecord toConfigSelectedItem; 
            try
            {
                toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                // Tooltips are refreshed before the null check, so they also follow an empty
                // selection.
                UpdateTooltips();
            }
            catch (Exception ex)
            {
                log.Debug(ex);
                return;
            }

            if (toConfigSelectedItem == null) return;
            // Good records are selectable; bad ones only when marked NoCCP, WrongDriver or
            // BadSubnet. A record still saving its persistent IP cannot be selected until the save
            // ends.
            if ((!toConfigSelectedItem.IsBad || toConfigSelectedItem.NoCCP || toConfigSelectedItem.WrongDriver || toConfigSelectedItem.BadSubnet) && !toConfigSelectedItem.SavePersistentInProgress)
            {
                try
                {
                    CurrentSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                    toolbarAdapterMenuItem.DataContext = CurrentSelectedItem;
                }
                catch (Exception ex)
                {
                    log.Debug(ex);
                }
            }
        }
        private void DeviceTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DeviceRecord toConfigSelectedItem;
            try
            {
                toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception ex)
            {
                log.Debug(ex);
                return;
            }
            if (toConfigSelectedItem == null) return;
            // Only records with a camera or interface that are not bad raise the event; IsCamera
            // is true for anything that is not an adapter.
            if (toConfigSelectedItem.CameraObject == null && toConfigSelectedItem.AdapterInterface == null) return;
            if (toConfigSelectedItem.IsBad) return;
            if (OnDeviceDoubleClicked != null)
            {
                CameraSelectionWindow.DeviceEventArgs args = new CameraSelectionWindow.DeviceEventArgs();
                args.IsCamera = !toConfigSelectedItem.IsAdapter;
                args.Interface = toConfigSelectedItem.AdapterInterface;
                args.Camera = toConfigSelectedItem.CameraObject;

                // Posted at ApplicationIdle with a wait cursor, cleared in finally even when the
                // host's handler throws.
                this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            OnDeviceDoubleClicked(this, args);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Problem executing double click event.", ex);
                        }
                        finally
                        {
                            System.Windows.Input.Mouse.OverrideCursor = null;
                        }
                    }), DispatcherPriority.ApplicationIdle);
                // Opens the 300 ms window in which the selection setter drops writes, so a
                // selection write following the double click does not also raise OnDeviceClicked.
                _skipNextSingleClick = true;
                _skipNextSingleClickTimer.Start();

                e.Handled = true;
            }
        }

        private void DeviceTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateTooltips();
            // Handled stops the routed change from bubbling to enclosing elements.
            e.Handled = true;
        }
        #endregion
        private void MenuItemWrongDriver_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
        }

        /// <summary>
        /// Handler for device Force IP-selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemBadSubnet_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
            // Runs Force IP for the selected record without saving the result as persistent.
            ForceIPOnDevice(toConfigSelectedItem);
        }
        #region CONTEXTUAL MENU BUTTON CLICK
        private void showAllColumns_Click(object sender, RoutedEventArgs e)
        {
            // Turns on the serial, device count, IP and subnet columns; other column items keep
            // their state.
            showSerialColumn.IsChecked = true;
            showDeviceCountColumn.IsChecked = true;
            showIPAddressColumn.IsChecked = true;
            showSubnetMaskColumn.IsChecked = true;
        }
        private void HideAllColumns()
        {
            showBusNumberColumn.IsChecked = false;
            showSerialColumn.IsChecked = false;
            showIPAddressColumn.IsChecked = false;
            showFirmwareVersionColumn.IsChecked = false;
            showLinkSpeedColumn.IsChecked = false;
            showSubnetMaskColumn.IsChecked = false;
            showDeviceCountColumn.IsChecked = false;
            showLinkSpeedColumn.IsChecked = false;
        }
        private void RefreshMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RefreshCameraList();
        }
        private void ToggleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetToolBarVisibility((sender as MenuItem).IsChecked);
        }
        #endregion

        private void DeviceTreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                UpdateTooltips();

                // A right click on empty grid space opens the grid-level menu instead and cancels
                // the tree's own menu.
                Grid sourceGrid = e.OriginalSource as Grid;

                if (sourceGrid != null)
                {
                    try
                    {
                        ContextMenu gridContextMenu = (ContextMenu)TryFindResource("gridContextMenu");
                        gridContextMenu.DataContext = this;
                        gridContextMenu.IsOpen = true;
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex);
                    }
                    e.Handled = true;
                    return;
                }

                if (e.OriginalSource == null)
                {
                    e.Handled = true;
                    return;
                }

                // Managed to open the context menu from the MenuItem (the downward arrow) on the TreeView
                if (MenuItemNoCCP.IsVisible && MenuItemBadSubnet.IsVisible && MenuItemWrongDriver.IsVisible)
                {
                    e.Handled = true;
                    return;
                }

                DeviceRecord toConfigSelectedItem;
                try
                {
                    toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                }
                catch (Exception)
                {
                    MenuItemStartStop.Visibility = Visibility.Collapsed;
                    MenuItemDisconnect.Visibility = Visibility.Collapsed;
                    return;
                }

                // Records without a camera or interface, and bad ones, hide both start/stop and
                // disconnect.
                if (toConfigSelectedItem == null || (toConfigSelectedItem.CameraObject == null && toConfigSelectedItem.AdapterInterface == null) || toConfigSelectedItem.IsBad)
                {
                    MenuItemStartStop.Visibility = Visibility.Collapsed;
                    MenuItemDisconnect.Visibility = Visibility.Collapsed;
                    return;
                }



                if (OnDeviceStartStop == null || toConfigSelectedItem.CameraObject == null)
                {
                    MenuItemStartStop.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MenuItemStartStop.Visibility = Visibility.Visible;
                }

                if (OnDeviceDisconnectCommandExecuted == null || toConfigSelectedItem.CameraObject == null)
                {
                    MenuItemDisconnect.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Disconnect appears only for an initialized camera with a host handler.
                    if (toConfigSelectedItem.CameraObject.IsInitialized())
                    {
                        MenuItemDisconnect.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MenuItemDisconnect.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Problem opening context menu.", ex);
            }
        }

        private void MenuItemStartStop_Click(object sender, RoutedEventArgs e)
        {
            // The control does not decide between start and stop; it passes the selection to the
            // host's handler, which both StopCommandExecute and the menu item reach.
            if (OnDeviceStartStop != null)
            {
                DeviceRecord toConfigSelectedItem;
                try
                {
                    toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                }
                catch (Exception)
                {
                    return;
                }
                if (toConfigSelectedItem == null || toConfigSelectedItem.CameraObject == null) return;

                CameraSelectionWindow.DeviceEventArgs args = new CameraSelectionWindow.DeviceEventArgs();
                args.IsCamera = !toConfigSelectedItem.IsAdapter && !toConfigSelectedItem.IsSystem;
                args.Interface = toConfigSelectedItem.AdapterInterface;
                args.Camera = toConfigSelectedItem.CameraObject;
                args.System = toConfigSelectedItem.SystemObject;
                args.IsSystem = toConfigSelectedItem.IsSystem;

                OnDeviceStartStop(this, args);
            }
        }

        private void MenuItemConfigDevice_Click(object sender, RoutedEventArgs e)
        {
            if (OnDeviceSelectedToConfig != null)
            {
                DeviceRecord toConfigSelectedItem;
                try
                {
                    toConfigSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                }
                catch (Exception)
                {
                    return;
                }
                // Adapters qualify too, since only one of camera or interface is needed; the host
                // also gets the system fields.
                if (toConfigSelectedItem == null || (toConfigSelectedItem.CameraObject == null && toConfigSelectedItem.AdapterInterface == null)) return;

                CameraSelectionWindow.DeviceEventArgs args = new CameraSelectionWindow.DeviceEventArgs();
                args.IsCamera = !toConfigSelectedItem.IsAdapter && !toConfigSelectedItem.IsSystem;
                args.Interface = toConfigSelectedItem.AdapterInterface;
                args.Camera = toConfigSelectedItem.CameraObject;
                args.System = toConfigSelectedItem.SystemObject;
                args.IsSystem = toConfigSelectedItem.IsSystem;

                OnDeviceSelectedToConfig(this, args);
            }
        }

        private void MenuItem_Adapter_IPChange_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || record.AdapterInterface == null) return;

            // open network adapter control here
            DeviceInformation info = new DeviceInformation(record.AdapterInterface.GetTLNodeMap());
            string registryMac = info.InterfaceID.Remove(0, 4);
            NetworkInterfaceControl nicControl = new NetworkInterfaceControl();
            Window nicWindow = new Window();
            DockPanel nicDocker = new DockPanel();
            System.Windows.Forms.Integration.WindowsFormsHost wfhHost = new System.Windows.Forms.Integration.WindowsFormsHost();
            // Host interfaces are enumerated on first use and cached in _adapters. nic is null
            // when no physical address matches, and is handed to the control as is.
            if (_adapters == null)
            {
                _adapters = NetworkInterface.GetAllNetworkInterfaces();
            }
            NetworkInterface nic = IdentifyNetworkInterface(_adapters, info);
            nicControl.SetAdapter(nic);
            wfhHost.Child = nicControl;
            nicDocker.LastChildFill = true;
            nicDocker.Children.Add(wfhHost);

            nicWindow.Content = nicDocker;
            nicWindow.Title = String.Format("Adapter Configuration - {0}", record.Model);
            nicWindow.SizeToContent = SizeToContent.WidthAndHeight; ;
            nicWindow.ResizeMode = ResizeMode.NoResize;
            nicWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Modal; the Windows Forms control is hosted through WindowsFormsHost inside a WPF
            // window.
            nicWindow.ShowDialog();
        }


        private void MenuItem_FilterDriver_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || record.AdapterInterface == null) return;

            // open filter driver control here

            FilterDriverControl filterDriver = new FilterDriverControl();
            Window filterWindow = new Window();
            DockPanel filterDocker = new DockPanel();
            System.Windows.Forms.Integration.WindowsFormsHost wfhHost = new System.Windows.Forms.Integration.WindowsFormsHost();

            wfhHost.Child = filterDriver;
            filterDocker.LastChildFill = true;
            filterDocker.Children.Add(wfhHost);

            filterWindow.Content = filterDocker;
            filterWindow.Title = String.Format("Filter Driver Configuration - {0}", record.Model);
            filterWindow.SizeToContent = SizeToContent.WidthAndHeight; ;
            filterWindow.ResizeMode = ResizeMode.NoResize;
            filterWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing the window triggers a rescan through Wnd_Closed, so the filter driver state
            // shown on adapters and devices is read again.
            filterWindow.Closed += Wnd_Closed;
            filterWindow.ShowDialog();
        }

        private void Wnd_Closed(object sender, EventArgs e)
        {
            RefreshCameraList();
        }

        private void MenuItem_CamIPConfig_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || record.CameraObject == null) return;

            // open device IP configuration control here
            MELREMEXDeviceControl deviceControlControl = new MELREMEXDeviceControl();
            Window deviceControlWindow = new Window();
            DockPanel deviceControlDocker = new DockPanel();
            System.Windows.Forms.Integration.WindowsFormsHost wfhHost = new System.Windows.Forms.Integration.WindowsFormsHost();
            // The control is connected to the camera before the modal window opens and
            // disconnected after it closes.
            deviceControlControl.Connect(record.CameraObject, false);
            wfhHost.Child = deviceControlControl;
            deviceControlDocker.LastChildFill = true;
            deviceControlDocker.Children.Add(wfhHost);

            deviceControlWindow.Content = deviceControlDocker;
            deviceControlWindow.Title = String.Format("Device IP Configuration - {0}", record.Model);
            deviceControlWindow.SizeToContent = SizeToContent.WidthAndHeight; ;
            deviceControlWindow.ResizeMode = ResizeMode.NoResize;
            deviceControlWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            deviceControlWindow.ShowDialog();
            deviceControlControl.Disconnect();
        }

        private void MenuItem_DeviceIPConfig_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || (record.CameraObject == null && record.AdapterInterface == null)) return;

            // A record with a camera object gets the camera dialog; otherwise the adapter dialog.
            if (record.CameraObject != null)
            {
                MenuItem_CamIPConfig_Click(sender, e);
            }
            else
            {
                MenuItem_Adapter_IPChange_Click(sender, e);
            }
        }
        private void MenuItem_SwitchDriver_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || !record.IsUSBCamera) return;
            DeviceDriverControl driverControl = this._devDriverControl; // a refresh during the dialog replaces the field

            // After clicking refresh, but before initializing, these items are undefined because PopulateControls is where this is done, and it only
            // gets called when this function is called. This makes us always fail setting the proper device element object.
            if (!driverControl.UIReady)
            {
                driverControl.PopulateControls(); // will this become slow when populating at every refresh? maybe not.
            }

            // Records for devices on a third-party driver carry the driver element found during
            // the scan; other cameras are looked up by their device instance ID.
            if (record.DeviceElementObject != null)
            {
                driverControl.SetDeviceElement(record.DeviceElementObject);
            }
            else
            {
                DeviceInformation info = new DeviceInformation(record.CameraObject.GetTLDeviceNodeMap());
                driverControl.SetDeviceElement(info.DeviceInstanceId);
            }

            // With a host handler the host may release the camera; if the record was initialized
            // and the camera still is afterwards, the switch stops without a message. Without a
            // handler an initialized record gets a warning box and the switch stops.
            if (OnDeviceDriverSwitchStarting != null)
            {
                CameraSelectionWindow.DriverSwitchEventArgs args = new CameraSelectionWindow.DriverSwitchEventArgs();
                args.IsStarting = true;
                args.IsFinished = false;
                args.ErrorMessage = "";
                args.Camera = record.CameraObject;
                // Driver details come from the element set above, so they describe the driver in
                // use before the switch.
                args.DriverName = driverControl.GetDeviceElement().driver.Name;
                args.DriverProvider = driverControl.GetDeviceElement().driver.Provider;
                args.DriverVersion = driverControl.GetDeviceElement().driver.Version;
                args.DriverDate = driverControl.GetDeviceElement().driver.Date;
                OnDeviceDriverSwitchStarting(this, args);

                if (record.IsInitialized)
                {
                    if (record.CameraObject.IsInitialized())
                    {
                        return;
                    }
                }
            }
            else
            {
                if (record.IsInitialized)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "WARNING: Device In Use!" + Environment.NewLine + Environment.NewLine + "Close any connections to this device " +
                        "before continuing driver switch.",
                        "Device In Use", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }

            // open driver configuration dialog here
            Window driverDialog = new Window();

            DockPanel driverDocker = new DockPanel();
            System.Windows.Forms.Integration.WindowsFormsHost wfhHost = new System.Windows.Forms.Integration.WindowsFormsHost();

            wfhHost.Child = driverControl;
            driverDocker.LastChildFill = true;
            driverDocker.Children.Add(wfhHost);

            driverDialog.Content = driverDocker;
            driverDialog.Title = "Device Driver Configuration";
            driverDialog.SizeToContent = SizeToContent.WidthAndHeight; ;
            driverDialog.ResizeMode = ResizeMode.NoResize;
            driverDialog.WindowStartupLocation = WindowStartupLocation.Manual;
            Point topLeft = this.PointToScreen(new Point(0, 0));
            driverDialog.Left = topLeft.X + (this.ActualWidth / 3);
            driverDialog.Top = topLeft.Y - driverDialog.ActualHeight;
            driverControl.ParentWindow = driverDialog;
            try
            {
                // The control stays disabled while the modal dialog is open; finally re-enables it
                // and raises the finished event even if ShowDialog throws.
                this.IsEnabled = false;
                driverDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Debug(ex);
            }
            finally
            {
                this.IsEnabled = true;
                if (OnDeviceDriverSwitchFinished != null)
                {
                    CameraSelectionWindow.DriverSwitchEventArgs args = new CameraSelectionWindow.DriverSwitchEventArgs();
                    args.IsStarting = false;
                    args.IsFinished = true;
                    args.ErrorMessage = "";
                    args.Camera = record.CameraObject;
                    // Read again after the dialog, so these describe the driver after any switch.
                    args.DriverName = driverControl.GetDeviceElement().driver.Name;
                    args.DriverProvider = driverControl.GetDeviceElement().driver.Provider;
                    args.DriverVersion = driverControl.GetDeviceElement().driver.Version;
                    args.DriverDate = driverControl.GetDeviceElement().driver.Date;
                    OnDeviceDriverSwitchFinished(this, args);
                }
            }
        }


        private void InitializeDeviceDriverControl()
        {
            _devDriverControl = new DeviceDriverControl(SpinSwitchLibrary.InterfaceType.USB);
        }

        private void MenuItem_Adapter_ForceIP_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            // Only GigE adapters with an interface qualify.
            if (record == null || record.AdapterInterface == null || !record.IsGigEAdapter) return;

            DeviceInformation deviceInfo = new DeviceInformation(record.AdapterInterface.GetTLNodeMap());

            log.Debug(String.Format("{0}Performing ForceIP",
                string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : String.Format(" [SN:{0}] ", deviceInfo.DeviceID)));

            // Perform subnet search and update device list when done
            if (record.CameraObject != null)
            {
                // cache device ID for finding after it comes back on
                try
                {
                    INodeMap nodemap = record.CameraObject.GetTLDeviceNodeMap();
                    StringReg cameraIDNode = nodemap.GetNode<StringReg>("DeviceID");

                    if (cameraIDNode != null && cameraIDNode.IsReadable)
                    {
                        // Setting both fields makes the next scan repeat enumeration until this
                        // device ID appears, for up to eight passes.
                        this._deviceIDToSearch = cameraIDNode.Value;
                        this._searchForCameraUponRefresh = true;
                    }
                    else
                    {
                        this._searchForCameraUponRefresh = false;
                    }
                }
                catch (Exception ex)
                {
                    log.Debug(String.Format("{0}Error accessing device",
                                                       string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : String.Format("[SN:{0}] ",
                                                       deviceInfo.DeviceID)), ex);
                }
            }

            BackgroundWorker forceIPWorker = new BackgroundWorker();
            forceIPWorker.WorkerReportsProgress = true;
            forceIPWorker.ProgressChanged += forceIPWorker_ProgressChanged;
            forceIPWorker.RunWorkerCompleted += forceIPWorker_RunWorkerCompleted;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Start auto forcing IP on {0}", deviceInfo.InterfaceDisplayName);
            rootContainer.Content = _circularProgressBar;
            // The control stays disabled until forceIPWorker_RunWorkerCompleted, which also
            // rescans.
            this.IsEnabled = false;
            forceIPWorker.DoWork += forceIPWorker_DoWork;
            // The adapter record goes to the worker, which runs AutoForceIP on its interface.
            forceIPWorker.RunWorkerAsync(record);
        }

        internal void ForceIPOnAll(bool saveAsPersistent = false)
        {
            log.Debug(String.Format("Performing Force IP on the system"));

            if (saveAsPersistent)
            {
                // Queues serials of bad-subnet devices under GigE adapters with an interface; they
                // are saved as persistent after the rescan that follows Force IP.
                foreach (DeviceRecord item in _rootSystem.Items)
                {
                    if ((item.AdapterInterface == null || !item.IsGigEAdapter) || item.Items.Count == 0)
                    {
                        continue;
                    }
                    foreach (DeviceRecord deviceRecord in item.Items)
                    {
                        if (deviceRecord.BadSubnet)
                        {
                            _devicesToSavePersistentIP.Add(deviceRecord.Serial);
                        }
                    }
                }
            }

            BackgroundWorker forceIPWorker = new BackgroundWorker();
            forceIPWorker.WorkerReportsProgress = true;
            forceIPWorker.ProgressChanged += forceIPWorker_ProgressChanged;
            forceIPWorker.RunWorkerCompleted += forceIPWorker_RunWorkerCompleted;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Start auto forcing IP on the system");
            rootContainer.Content = _circularProgressBar;
            this.IsEnabled = false;
            forceIPWorker.DoWork += systemForceIPWorker_DoWork;
            // No argument is needed: the system worker uses _system directly.
            forceIPWorker.RunWorkerAsync(null);
        }

        internal void ForceIPOnAdapter(DeviceRecord adapterRecord)
        {
            // Requires an adapter record with an interface; otherwise this line throws before any
            // worker starts.
            DeviceInformation deviceInfo = new DeviceInformation(adapterRecord.AdapterInterface.GetTLNodeMap());

            log.Debug(String.Format("{0}Performing ForceIP",
                                string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : String.Format(" [SN:{0}] ", deviceInfo.DeviceID)));

            BackgroundWorker forceIPWorker = new BackgroundWorker();
            forceIPWorker.WorkerReportsProgress = true;
            forceIPWorker.ProgressChanged += forceIPWorker_ProgressChanged;
            forceIPWorker.RunWorkerCompleted += forceIPWorker_RunWorkerCompleted;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Start auto forcing IP on {0}", deviceInfo.InterfaceDisplayName);
            rootContainer.Content = _circularProgressBar;
            this.IsEnabled = false;
            forceIPWorker.DoWork += forceIPWorker_DoWork;
            forceIPWorker.RunWorkerAsync(adapterRecord);
        }

        internal void ForceIPOnDevice(DeviceRecord deviceRecord, bool saveAsPersistent = false)
        {
            DeviceRecord adapterRecord = deviceRecord.parent;
            // A record without a parent adapter, or whose adapter has no interface, is ignored
            // without a message.
            if (adapterRecord == null || adapterRecord.AdapterInterface == null) return;

            // Perform subnet search and update device list when done
            if (saveAsPersistent)
            {
                // we will save after the list is refreshed.
                _devicesToSavePersistentIP.Add(deviceRecord.Serial);
            }

            DeviceInformation deviceInfo = new DeviceInformation(adapterRecord.AdapterInterface.GetTLNodeMap());
            BackgroundWorker forceIPWorker = new BackgroundWorker();
            forceIPWorker.WorkerReportsProgress = true;
            forceIPWorker.ProgressChanged += forceIPWorker_ProgressChanged;
            forceIPWorker.RunWorkerCompleted += forceIPWorker_RunWorkerCompleted;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Start auto forcing IP on {0}", deviceInfo.InterfaceDisplayName);
            rootContainer.Content = _circularProgressBar;
            this.IsEnabled = false;
            forceIPWorker.DoWork += forceIPWorker_DoWork;
            // The device record, not the adapter, is passed on. The device record has no
            // AdapterInterface, so forceIPWorker_DoWork goes to its camera branch and runs
            // GevDeviceForceIP. A device listed only as incompatible has no camera object and is
            // reached through its adapter's AutoForceIP.
            forceIPWorker.RunWorkerAsync(deviceRecord.CameraObject != null ? deviceRecord : adapterRecord);
        }

        private void systemForceIPWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            string[] progressMessage = new string[2];
            progressMessage[0] = String.Empty;
            progressMessage[1] = String.Empty;

            // Runs on a worker thread. Progress 70 and 100 precede the command; a missing or
            // unwritable command, or any exception, leaves a message as the result for the
            // completion handler to show.
            try
            {
                INodeMap systemNodeMap = _system.GetTLNodeMap();

                progressMessage[0] = string.Format("Accessing Node Map...");
                progressMessage[1] = string.Format("Performing Auto Force IP for all cameras on the system");
                worker.ReportProgress(70, progressMessage);
                SpinnakerNET.GenApi.ICommand cmd = systemNodeMap.GetNode<SpinnakerNET.GenApi.ICommand>("AutoForceIP");
                if (cmd != null && cmd.IsWritable)
                {
                    progressMessage[0] = string.Format("Executing command...");
                    progressMessage[1] = string.Format("Performing Auto Force IP for all cameras on the system");
                    worker.ReportProgress(100, progressMessage);
                    cmd.Execute();
                }
                else
                {
                    progressMessage[0] = "AutoForceIP unavailable for the system";
                    e.Result = progressMessage[0];
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                e.Result = ex.Message;
            }
        }

        private void forceIPWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            DeviceRecord targetRecord = e.Argument as DeviceRecord;
            string[] progressMessage = new string[2];
            progressMessage[0] = String.Empty;
            progressMessage[1] = String.Empty;
            if (targetRecord == null) return;

            string problemMessage = "Problem encountered while forcing IP";

            String interfaceName = "";
            // Each name lookup sits in its own try because a target usually has only one of
            // interface and camera; the missing one throws and leaves its text empty.
            try
            {
                DeviceInformation interfaceInfo = new DeviceInformation(targetRecord.AdapterInterface.GetTLNodeMap());
                if (interfaceInfo != null)
                {
                    interfaceName = interfaceInfo.InterfaceDisplayName;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Error accessing InterfaceDisplayName.", ex);
            }

            String deviceID = "";
            try
            {
                DeviceInformation cameraInfo = new DeviceInformation(targetRecord.CameraObject.GetTLDeviceNodeMap());
                if (cameraInfo != null)
                {
                    deviceID = cameraInfo.DeviceID;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Error accessing DeviceID.", ex);
            }

            worker.ReportProgress(0);
            
            try
            {
                // An interface target takes precedence: AutoForceIP runs for every camera on it.
                // Otherwise a camera target runs GevDeviceForceIP on that camera alone.
                if (targetRecord.AdapterInterface != null)
                {
                    // Retrieve TL device nodemap
                    INodeMap nodeMap = targetRecord.AdapterInterface.GetTLNodeMap();

                    progressMessage[0] = string.Format("Accessing NodeMap...");
                    progressMessage[1] = string.Format("Performing Auto Force IP for all cameras on {0}", interfaceName);
                    worker.ReportProgress(30, progressMessage);

                    SpinnakerNET.GenApi.ICommand cmd = nodeMap.GetNode<SpinnakerNET.GenApi.ICommand>("AutoForceIP");
                    if (cmd != null && cmd.IsWritable)
                    {
                        progressMessage[0] = string.Format("Executing command...");
                        progressMessage[1] = string.Format("Performing Auto Force IP for all cameras on {0}", interfaceName);
                        worker.ReportProgress(100, progressMessage);

                        cmd.Execute();
                    }
                    else
                    {
                        progressMessage[0] = "AutoForceIP unavailable for this interface";
                        e.Result = progressMessage[0];
                        return;
                    }
                }
                else if (targetRecord.CameraObject != null)
                {
                    // Retrieve Device nodemap
                    INodeMap nodeMap = targetRecord.CameraObject.GetTLDeviceNodeMap();

                    progressMessage[0] = string.Format("Accessing Device NodeMap...");
                    progressMessage[1] = string.Format("Performing Force IP for camera {0} on {1}", deviceID, interfaceName);
                    worker.ReportProgress(30, progressMessage);

                    SpinnakerNET.GenApi.ICommand cmd = nodeMap.GetNode<SpinnakerNET.GenApi.ICommand>("GevDeviceForceIP");
                    if (cmd != null && cmd.IsWritable)
                    {
                        progressMessage[0] = string.Format("Executing command...");
                        progressMessage[1] = string.Format("Performing Force IP for camera {0} on {1}", deviceID, interfaceName);
                        worker.ReportProgress(100, progressMessage);

                        cmd.Execute();
                    }
                    else
                    {
                        progressMessage[0] = "ForceIP unavailable for this camera";
                        e.Result = progressMessage[0];
                        return;
                    }
                }
                else
                {
                    log.Error("Invalid target for performing Auto Forcing IP");
                    // A record with neither ends in the catch below, which turns the message into
                    // the result.
                    throw new Exception("Invalid target for performing Auto Forcing IP");
                }

            }
            catch (Exception exception)
            {
                problemMessage = exception.Message;
                log.Error(exception);
                e.Result = problemMessage;
            }
        }

        void forceIPWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IsEnabled = true;
            // The rescan starts before the message box, so the list is already refreshing while
            // any error is shown.
            RefreshCameraList();
            // The workers leave a message as the result only when Force IP failed.
            if (e.Result != null)
            {
                MessageBox.Show((string)e.Result, "Force IP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void forceIPWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int progress = e.ProgressPercentage;
            string[] progressMessage = e.UserState as string[];
            _circularProgressBar.Value = progress;
            // The first report of each run carries no message array, so only the value changes.
            if (progressMessage != null)
            {
                _circularProgressBar.TopMessage = progressMessage[0];
                _circularProgressBar.BottomMessage = progressMessage[1];
            }
        }

        private void SavePersistentIPConfig(DeviceRecord record)
        {
            if (record == null) return;

            string failedSaveMessage = string.Format("Problem saving persistent IP configuration for camera {0}.", record.Serial);

            // Only GigE cameras with a camera object and an adapter interface are saved; others
            // are logged as failures.
            if (!record.IsGigECamera || record.CameraObject == null)
            {
                log.Error(failedSaveMessage);
                return;
            }

            DeviceRecord adapter = record.parent;
            if (adapter == null || adapter.AdapterInterface == null)
            {
                log.Error(failedSaveMessage);
                return;
            }

            // SavePersistentInProgress blocks selecting this record in
            // DeviceTreeView_MouseLeftButtonDown until the worker finishes.
            record.SavePersistentInProgress = true;
            BackgroundWorker savePersistentWorker = new BackgroundWorker();
            savePersistentWorker.WorkerReportsProgress = true;
            savePersistentWorker.DoWork += savePersistentWorker_DoWork;
            savePersistentWorker.ProgressChanged += savePersistent_ProgressChanged;
            savePersistentWorker.RunWorkerCompleted += savePersistent_RunWorkerCompleted;
            savePersistentWorker.RunWorkerAsync(record);

        }

        void savePersistentWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            DeviceRecord record = e.Argument as DeviceRecord;
            DeviceRecord adapter = record.parent;

            IManagedCamera camera = record.CameraObject;
            IManagedInterface iface = adapter.AdapterInterface;
            INodeMap tlNodeMap = iface.GetTLNodeMap();

            worker.ReportProgress(10, record); // the value here does not matter much

            try
            {
                // The camera is initialized for this copy; the finally block de-initializes it
                // whenever it is initialized at the end, whether the copy succeeded or not.
                camera.Init();
                INodeMap nodeMap = camera.GetNodeMap();
                IInteger currentIP = nodeMap.GetNode<IInteger>("GevCurrentIPAddress");
                IInteger currentSubnet = nodeMap.GetNode<IInteger>("GevCurrentSubnetMask");
                IBool saveCurrentAsPersistent = nodeMap.GetNode<IBool>("GevCurrentIPConfigurationPersistentIP");
                IInteger persistentIP = nodeMap.GetNode<IInteger>("GevPersistentIPAddress");
                IInteger persistentSubnet = nodeMap.GetNode<IInteger>("GevPersistentSubnetMask");
                IInteger persistentGateway = nodeMap.GetNode<IInteger>("GevPersistentDefaultGateway");
                worker.ReportProgress(25, record);
                // Each step runs only if its nodes exist with the needed access, so a missing node
                // is skipped and the remaining steps still run.
                if (saveCurrentAsPersistent != null && saveCurrentAsPersistent.IsWritable)
                {
                    saveCurrentAsPersistent.Value = true;
                }
                if (persistentIP != null && persistentIP.IsWritable && currentIP != null && currentIP.IsReadable)
                {
                    persistentIP.Value = currentIP.Value;
                }
                worker.ReportProgress(50, record);
                if (persistentSubnet != null && persistentSubnet.IsWritable && currentSubnet != null && currentSubnet.IsReadable)
                {
                    persistentSubnet.Value = currentSubnet.Value;
                }
                worker.ReportProgress(75, record);
                if (persistentGateway != null && persistentGateway.IsWritable)
                {
                    // The gateway becomes the first free address after the interface's network
                    // address; 0 means none was found and the gateway is left as it was.
                    long gateway = GetUniqueIPAddressOnInterface(iface);
                    if (gateway != 0)
                    {
                        persistentGateway.Value = gateway;
                    }
                }
                worker.ReportProgress(100, record);

            }
            catch (Exception ex)
            {
                log.Error(String.Format("Problem saving persistent IP configuration for camera {0}.", record.Serial), ex);
                // On failure the flags are reset here, on the worker thread, and no result is set,
                // so the completion handler does nothing.
                record.SavePersistentInProgress = false;
                record.SavePersistentProgressValue = 0;
                return;
            }
            finally
            {
                if (camera.IsInitialized())
                {
                    camera.DeInit();
                }
            }
            // Only success sets the result that the completion handler uses to clear the progress
            // state.
            e.Result = record;

        }

        private void savePersistent_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int progress = e.ProgressPercentage;
            DeviceRecord record = e.UserState as DeviceRecord;
            if (record != null)
            {
                // The record's progress value follows 10, 25, 50, 75 and 100 as the steps
                // complete.
                record.SavePersistentProgressValue = progress;
            }
        }

        private void savePersistent_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DeviceRecord record = e.Result as DeviceRecord;
            if (record != null)
            {
                record.SavePersistentInProgress = false;
                record.SavePersistentProgressValue = 0;
            }
        }

        private void MenuItemUpdateFirmware_Click(object sender, RoutedEventArgs e)
        {
            DeviceRecord record;
            try
            {
                record = (DeviceRecord)DeviceTreeView.SelectedItem;
            }
            catch (Exception)
            {
                return;
            }
            if (record == null || record.CameraObject == null) return;

            // Read before the host's handler runs, so the check below can tell whether the handler
            // released a camera that was in use.
            bool cameraWasInitialized = record.CameraObject.IsInitialized();

            if (OnDeviceFirmwareUpdateStarting != null)
            {
                CameraSelectionWindow.FirmwareUpdateEventArgs args = new CameraSelectionWindow.FirmwareUpdateEventArgs();
                args.IsStarting = true;
                args.IsFinished = false;
                args.ErrorMessage = "";
                args.Camera = record.CameraObject;
                OnDeviceFirmwareUpdateStarting(this, args);

                // If the camera was in use and is still initialized, the host did not release it
                // and the update stops without a message.
                if (cameraWasInitialized)
                {
                    if (record.CameraObject.IsInitialized())
                    {
                        return;
                    }
                }
            }
            else
            {
                // Without a host handler, a camera in use gets a warning box and the update stops.
                if (cameraWasInitialized)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "WARNING: Device In Use!" + Environment.NewLine + Environment.NewLine + "Close any connections to this device " +
                        "before continuing firmware update.",
                        "Device In Use", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }

            INodeMap nodeMapTLDevice = record.CameraObject.GetTLDeviceNodeMap();
            // Fresh node values, so the dialog shows current device information.
            nodeMapTLDevice.InvalidateNodes();

            DeviceInformation deviceInfo = new DeviceInformation(nodeMapTLDevice);

            log.Debug(String.Format("{0}Performing firmware update",
            string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : String.Format(" [SN:{0}] ", deviceInfo.DeviceID)));

            FirmwareUpdateConfirmationDialog dialog = new FirmwareUpdateConfirmationDialog(deviceInfo);
            Point topLeft = this.PointToScreen(new Point(0, 0));

            dialog.Left = topLeft.X + (this.ActualWidth / 3);
            dialog.Top = topLeft.Y - dialog.ActualHeight;
            dialog.ShowDialog();

            if (dialog.Cancelled == true) return;

            MessageBoxResult dialogResult = MessageBox.Show(
                String.Format("WARNING. {0}Do not connect or disconnect ANY cameras while updating firmware!{0}Continue?",
                Environment.NewLine), String.Format("Firmware Update Notice for {0}", deviceInfo.DeviceDisplayName), MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

            if (dialogResult == MessageBoxResult.No) return;


            _deviceSelectedForUpdate = record;
            record.IsUpdating = true;
            record.FirmwareUpdateProgress = 0;
            _circularProgressBar = new CircularProgressBar();
            _circularProgressBar.Value = 0;
            _circularProgressBar.TopMessage = "Please wait...";
            _circularProgressBar.BottomMessage = string.Format("Loading firmware for {0} ({1})",
                                                               deviceInfo.DeviceModelName,
                                                               deviceInfo.DeviceID);
            // The progress bar replaces the tree until the rescan after the update.
            rootContainer.Content = _circularProgressBar;
            _helper.Path = dialog.FilePath;
            _helper.Info = deviceInfo;
            this.IsEnabled = false;
            IsFirmwareUpdateInProgress = true;

            // Clearly it is not true we want to freeze the UI while performing the flash update...
            // Firmware is no good until it boots. (At least that is the theory, it takes some time)
            // In order to let the application rescan the camera (which is recognized as different
            // from the Firmware Updater application) we need to free the thread ASAP.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), _helper);
        }


        private void ThreadProc(Object stateInfo)
        {
            FirmwareUpdateHelper fwUpdate = (FirmwareUpdateHelper)stateInfo;
            // Pool threads are reused and a thread's Name can be set only once, so it is named
            // only when unnamed; a reused thread keeps the first device's ID.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "ThreadPool: " + fwUpdate.Info.DeviceID;
            }

            try
            {
                fwUpdate.DoFirmwareUpdate();
            }
            catch (Exception err)
            {
                log.Warn(err);
                // A thrown update goes through the same completion path as a failed one, with the
                // exception message as the result.
                UpdateHelper_UpdatedCompleted(false, _deviceSelectedForUpdate.Serial, err.Message);
            }
        }

        private void UpdateHelper_UpdatedCompleted(bool success, string serial, string result)
        {
            // Called from the update's thread, so all UI work is posted to the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.IsEnabled = true;
                    _firmwareUpdateMessage = success ?
                      "Device was updated successfully." :
                      String.Format("A problem was encountered during firmware update.{0}Error: {1}.{0}Please power cycle the device and try again.", Environment.NewLine, result);



                    Notice(log, _firmwareUpdateMessage);

                    // _updateInProgress is still true here, so this scan first waits about 16
                    // seconds for the reboot, showing a countdown, and the wait cursor stays off.
                    RefreshCameraList(true);
                    _deviceSelectedForUpdate.IsUpdating = false;
                    _circularProgressBar.Value = 0;
                    _circularProgressBar.BottomMessage = "";
                    _circularProgressBar.TopMessage = "";

                    if (OnDeviceFirmwareUpdateFinished != null)
                    {
                        CameraSelectionWindow.FirmwareUpdateEventArgs args = new CameraSelectionWindow.FirmwareUpdateEventArgs();
                        args.IsStarting = false;
                        args.IsFinished = true;
                        args.IsSuccessful = success;
                        args.ErrorMessage = _firmwareUpdateMessage;
                        // The camera passed on comes from the current selection at this moment, or
                        // null when nothing is selected.
                        args.Camera = CurrentSelectedItem != null ? CurrentSelectedItem.CameraObject : null;
                        OnDeviceFirmwareUpdateFinished(this, args);
                    }
                }), DispatcherPriority.Normal);
        }

        private void UpdateHelper_ReceiveUpdatorMessage(string serial, string message)
        {
            // The UI change is posted; logging runs directly on the caller's thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _circularProgressBar.BottomMessage = message;
                }), DispatcherPriority.Normal);
            log.Debug(String.Format("Firmware update message: {0} :: {1}", serial, message));
        }

        private void UpdateHelper_ProgressChanged(string serial, string action, int globalPercent,
                                                  int currentPercent)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only the overall percentage drives the bar; currentPercent is not shown.
                    _circularProgressBar.Value = globalPercent;
                    _circularProgressBar.BottomMessage = action;
                }), DispatcherPriority.Normal);
            log.Debug(String.Format("Firmware update progress: {0} :Progress: {1}", serial, globalPercent));
        }

        private IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAddressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddressBytes = new byte[ipAddressBytes.Length];
            for (int i = 0; i < networkAddressBytes.Length; i++)
            {
                networkAddressBytes[i] = (byte)(ipAddressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddressBytes);
        }

        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            // F5 rescans; a scan already running makes it a no-op.
            if (e.Key == Key.F5)
            {
                RefreshCameraList();
            }
        }

        private long GetUniqueIPAddressOnInterface(IManagedInterface iface)
        {
            try
            {
                // Collects every address known on the interface, then walks up from its network
                // address. Interface values come first; device IPs, gateways and subnet fill in
                // when the interface's values are missing or zero.
                List<long> knownIps = new List<long>();

                INodeMap nodeMap = iface.GetTLNodeMap();
                IInteger ipNode = nodeMap.GetNode<IInteger>("GevInterfaceIPAddress");
                IInteger subnetNode = nodeMap.GetNode<IInteger>("GevInterfaceSubnetMask");
                IInteger gatewayNode = nodeMap.GetNode<IInteger>("GevInterfaceGateway");

                long ifaceIP = 0;
                if (ipNode != null && ipNode.IsReadable)
                {
                    ifaceIP = ipNode.Value;
                    knownIps.Add(ipNode.Value);
                }
                if (gatewayNode != null && gatewayNode.IsReadable)
                {
                    knownIps.Add(gatewayNode.Value);
                }

                long ifaceSubnet = 0;
                if (subnetNode != null && subnetNode.IsReadable)
                {
                    ifaceSubnet = subnetNode.Value;
                }

                List<IManagedCamera> camList = iface.GetCameras();
                foreach (IManagedCamera cam in camList)
                {
                    INodeMap deviceNodeMap = cam.GetTLDeviceNodeMap();
                    IInteger deviceIp = deviceNodeMap.GetNode<IInteger>("GevDeviceIPAddress");
                    IInteger deviceGateway = deviceNodeMap.GetNode<IInteger>("GevDeviceGateway");
                    if (deviceIp != null && deviceIp.IsReadable)
                    {
                        knownIps.Add(deviceIp.Value);
                        if (ifaceIP == 0)
                        {
                            ifaceIP = deviceIp.Value;
                        }
                    }
                    if (deviceGateway != null && deviceGateway.IsReadable)
                    {
                        knownIps.Add(deviceGateway.Value);
                        if (ifaceIP == 0)
                        {
                            ifaceIP = deviceGateway.Value;
                        }
                    }
                    if (ifaceSubnet == 0)
                    {
                        IInteger deviceSubnet = deviceNodeMap.GetNode<IInteger>("GevDeviceSubnetMask");
                        if (deviceSubnet != null && deviceSubnet.IsReadable)
                        {
                            ifaceSubnet = deviceSubnet.Value;
                        }
                    }
                }
                long uniqueIP = (ifaceIP & ifaceSubnet) + 1;
                while (knownIps.Contains(uniqueIP))
                {
                    uniqueIP++;
                }
                return uniqueIP;

            }
            catch (Exception e)
            {
                log.Error("Problem retrieving a valid IP address.", e);
                // 0 tells the caller no address was found; savePersistentWorker_DoWork then leaves
                // the gateway unchanged.
                return 0;
            }
        }

        private void sortSerialColumn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllSortingOptions();
            sortSerialColumn.IsChecked = true;
            // Sorting works on all descendants flattened by GetAllChildren rather than only the
            // top-level items, and repaints rows in alternating colors.
            IEnumerable<DeviceRecord> children = _rootAdapter.GetAllChildren();
            _sortedChildren = from child in children orderby child.Serial select child;
            ApplyNewRowColors();
            _message.ContextMenu.Visibility = Visibility.Collapsed;
            treeGrid.DataContext = _sortedChildren;
            rootContainer.Content = treeGrid;
            // The sorted column is made visible if it was hidden.
            if (showSerialColumn.IsChecked == false) showSerialColumn.IsChecked = true;
        }

        private void sortDeviceCountColumn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllSortingOptions();

            sortDeviceCountColumn.IsChecked = true;
            IEnumerable<DeviceRecord> children = _rootAdapter.GetAllChildren();
            _sortedChildren = from child in children orderby child.DeviceIndexCount select child;
            ApplyNewRowColors();
            _message.ContextMenu.Visibility = Visibility.Collapsed;
            treeGrid.DataContext = _sortedChildren;
            rootContainer.Content = treeGrid;
            if (showDeviceCountColumn.IsChecked == false) showDeviceCountColumn.IsChecked = true;
        }

        private void sortIPAddressColumn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllSortingOptions();

            sortIPAddressColumn.IsChecked = true;
            IEnumerable<DeviceRecord> children = _rootAdapter.GetAllChildren();
            _sortedChildren = from child in children orderby child.IPAddress select child;
            ApplyNewRowColors();
            _message.ContextMenu.Visibility = Visibility.Collapsed;
            treeGrid.DataContext = _sortedChildren;
            rootContainer.Content = treeGrid;
            if (showIPAddressColumn.IsChecked == false) showIPAddressColumn.IsChecked = true;
        }

        private void sortSubnetMaskColumn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllSortingOptions();

            sortSubnetMaskColumn.IsChecked = true;
            IEnumerable<DeviceRecord> children = _rootAdapter.GetAllChildren();
            _sortedChildren = from child in children orderby child.SubnetMask select child;
            ApplyNewRowColors();
            _message.ContextMenu.Visibility = Visibility.Collapsed;
            treeGrid.DataContext = _sortedChildren;
            rootContainer.Content = treeGrid;
            if (showSubnetMaskColumn.IsChecked == false) showSubnetMaskColumn.IsChecked = true;
        }

        private void sortNone_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllSortingOptions();

            sortNone.IsChecked = true;

            // restore the original row color scheme
            if (_sortedChildren != null)
            {
                foreach (DeviceRecord child in _sortedChildren)
                {
                    string rowColor = "";
                    if (_colorDictionary.TryGetValue(child, out rowColor))
                    {
                        child.RowColor = rowColor;
                    }
                }
            }
            _message.ContextMenu.Visibility = Visibility.Collapsed;

            // re-populate the tree
            // Bind treeData to the built-in Root DeviceRecord so that it appears in the TreeView
            ObservableCollection<DeviceRecord> children = _rootAdapter.Items;
            // Sort the items using LINQ
            _sortedChildren = from child in children orderby child.Model select child;
            treeGrid.DataContext = _sortedChildren;
            rootContainer.Content = treeGrid;

            // Of the four columns set here, only serial stays visible.
            showSerialColumn.IsChecked = true;
            showDeviceCountColumn.IsChecked = false;
            showIPAddressColumn.IsChecked = false;
            showSubnetMaskColumn.IsChecked = false;
        }

        private void ApplyNewRowColors()
        {
            // Saves each row's current color, then paints by position: index 0 white, 1 light
            // gray, 2 white, and so on. Clearing first means only the colors from just before this
            // sort are kept for sortNone.
            _colorDictionary.Clear();
            int i = 0;

            foreach (DeviceRecord child in _sortedChildren)
            {
                _colorDictionary.Add(child, child.RowColor);

                if (i++ % 2 != 0)
                {
                    child.RowColor = "LightGray";
                }
                else
                {
                    child.RowColor = "White";
                }
            }
        }

        /// <summary>
        /// Simply helper to clear all sorting options
        /// </summary>
        private void UncheckAllSortingOptions()
        {
            sortSerialColumn.IsChecked = false;
            sortDeviceCountColumn.IsChecked = false;
            sortIPAddressColumn.IsChecked = false;
            sortSubnetMaskColumn.IsChecked = false;
            sortNone.IsChecked = false;
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            // OverflowGrid and MainPanelBorder are parts of the standard ToolBar template; hiding
            // the overflow area and zeroing the panel margin leaves only the buttons. The null
            // checks allow a template without these parts.
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void MenuItemGetFC2_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://downloads.example/flycapture-sdk");
        }

        private void toolbarAdapterMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (e.OriginalSource == null)
                {
                    e.Handled = true;
                    return;
                }
                DeviceRecord toConfigSelectedItem;
                try
                {
                    toConfigSelectedItem = CurrentSelectedItem;
                }
                catch (Exception)
                {
                    ToolbarMenuItemStartStop.Visibility = Visibility.Collapsed;
                    return;
                }

                // Same start/stop visibility rules as the tree's context menu, based on
                // CurrentSelectedItem rather than the tree's selection.
                if (toConfigSelectedItem == null || (toConfigSelectedItem.CameraObject == null && toConfigSelectedItem.AdapterInterface == null) || toConfigSelectedItem.IsBad)
                {
                    ToolbarMenuItemStartStop.Visibility = Visibility.Collapsed;
                    return;
                }

                if (OnDeviceStartStop == null || toConfigSelectedItem.CameraObject == null)
                {
                    ToolbarMenuItemStartStop.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ToolbarMenuItemStartStop.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex);
            }
        }

        internal bool SelectDeviceBySerialNumber(string serial)
        {
            if (_cameraList == null || _cameraList.Count == 0)
            {
                return false;
            }
            foreach (DeviceRecord item in _cameraList)
            {
                if (item.Serial == serial)
                {
                    // The setter runs here and again below, so OnDeviceClicked can be queued
                    // twice.
                    CurrentSelectedItem = item;
                    foreach (DeviceRecord clearSelection in _cameraList)
                    {
                        clearSelection.IsSelected = false;
                    }
                    // Every other record is cleared first, so the tree's selection moves to this
                    // one alone.
                    item.IsSelected = true;
                    // cached object is no good, we use the one that is referenced in the Treeview
                    CurrentSelectedItem = (DeviceRecord)DeviceTreeView.SelectedItem;
                    return true;
                }
            }
            return false;
        }

        #region Tooltips
        private void UpdateTooltips()
        {
            CopyButtonTooltip = "";
            PropertyButtonTooltip = "";
        }
        #endregion

        public static void Notice(log4net.ILog log, Object message, Exception ex = null)
        {
            // ILog has no notice method, so the message goes through the underlying logger at
            // Level.Notice; the first argument, the caller's boundary type, is passed as null.
            log.Logger.Log(null, log4net.Core.Level.Notice, message, ex);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // resize the progress circle
            if (_updateInProgress)
            {
                try
                {
                    // Only while an update runs. Value is nudged by 0.01 on each resize, a real
                    // change, and the message is reassigned, so the bar gets property updates at
                    // its new size.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _circularProgressBar.Value += 0.01;
                        _circularProgressBar.BottomMessage = _circularProgressBar.BottomMessage;
                    }), DispatcherPriority.Normal);
                }
                catch (System.Exception ex)
                {
                    log.Debug(ex.Message);
                }
            }
        }


        // Enable scrolling
        private void rootContainer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer viewer = (ScrollViewer)sender;
            // Scrolls by the raw wheel delta: one notch of +120 moves the offset 120 up. Handled
            // keeps inner elements from scrolling on the same wheel event.
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
