using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// One row of the device tree: the system, an interface (adapter), a group, a camera or a
    /// placeholder. A record adds itself to its parent's Items. The flags IsGood, IsBad, NoCCP,
    /// IsInitialized, IsGigEAdapter and IsUSBAdapter are derived from the other members.
    /// </summary>
    internal class DeviceRecord : INotifyPropertyChanged
    {
        private static int _deviceCount = 0;

        private readonly ObservableCollection<DeviceRecord> _items = new ObservableCollection<DeviceRecord>();
        private readonly DeviceRecord _parent;
        private readonly int? _deviceIndexCount;

        private string _model;
        private string _serial;
        private string _ipAddress = "";
        private string _subnetMask = "";
        private string _macAddress = "";
        private string _firmwareVersion = "";
        private string _linkSpeed = "";
        private string _rowColor = "White";
        private long _interfaceReceiveLinkSpeed = -1;
        private bool _isAdapter;
        private bool _isSystem;
        private bool _isGigE;
        private bool _isUSB;
        private bool _isGigECamera;
        private bool _isUSBCamera;
        private bool _isStreaming;
        private bool _isUpdating;
        private bool _badSubnet;
        private bool _wrongDriver;
        private bool _isUpdater;
        private bool _isIncompatible;
        private bool _isFilterDriverEnabled;
        private bool _showContextMenu = true;
        private bool _savePersistentInProgress;
        private bool _isSelected;
        private int _savePersistentProgressValue;
        private int _firmwareUpdateProgress;
        private IManagedCamera _cameraObject;
        private IManagedInterface _adapterInterface;
        private ManagedSystem _systemObject;
        private GenApi.INodeMap _tlNodeMap;
        private SpinSwitchLibrary.DeviceElement _deviceElementObject;

        /// <summary>
        /// The third argument is a description column that the callers always leave empty; nothing
        /// shows it. A record that is not an adapter or group and has a serial gets the next device
        /// index.
        /// </summary>
        public DeviceRecord(string model, string serial, string description, bool isAdapter, DeviceRecord parent)
        {
            _model = model ?? "";
            _serial = serial ?? "";
            _isAdapter = isAdapter;
            _parent = parent;

            if (!isAdapter && !string.IsNullOrEmpty(_serial))
            {
                _deviceIndexCount = Interlocked.Increment(ref _deviceCount) - 1;
            }

            if (parent != null)
            {
                parent.Items.Add(this);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Restarts the device index at 0 before a new scan.
        /// </summary>
        public static void ResetDeviceCount()
        {
            Interlocked.Exchange(ref _deviceCount, 0);
        }

        /// <summary>
        /// The device rows below this record, depth first: records that are neither adapters,
        /// groups nor the system row. Placeholders are created as adapters and are left out.
        /// </summary>
        public IEnumerable<DeviceRecord> GetAllChildren()
        {
            List<DeviceRecord> result = new List<DeviceRecord>();
            CollectDevices(this, result);
            return result;
        }

        private static void CollectDevices(DeviceRecord record, List<DeviceRecord> result)
        {
            foreach (DeviceRecord child in record.Items)
            {
                if (!child.IsAdapter && !child.IsSystem && child.Items.Count == 0)
                {
                    result.Add(child);
                }
                CollectDevices(child, result);
            }
        }

        public ObservableCollection<DeviceRecord> Items
        {
            get { return _items; }
        }

        public DeviceRecord parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Position of the device in the order of the scan; null for adapters, groups, the system
        /// row and devices without a serial.
        /// </summary>
        public int? DeviceIndexCount
        {
            get { return _deviceIndexCount; }
        }

        public string Model
        {
            get { return _model; }
            set { SetField(ref _model, value); }
        }

        public string Serial
        {
            get { return _serial; }
            set { SetField(ref _serial, value); }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set { SetField(ref _ipAddress, value); }
        }

        public string SubnetMask
        {
            get { return _subnetMask; }
            set { SetField(ref _subnetMask, value); }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set { SetField(ref _macAddress, value); }
        }

        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { SetField(ref _firmwareVersion, value); }
        }

        public string LinkSpeed
        {
            get { return _linkSpeed; }
            set { SetField(ref _linkSpeed, value); }
        }

        /// <summary>
        /// Background colour name of the row ("White", "LightGray").
        /// </summary>
        public string RowColor
        {
            get { return _rowColor; }
            set { SetField(ref _rowColor, value); }
        }

        public long InterfaceReceiveLinkSpeed
        {
            get { return _interfaceReceiveLinkSpeed; }
            set { SetField(ref _interfaceReceiveLinkSpeed, value); }
        }

        public bool IsAdapter
        {
            get { return _isAdapter; }
            set { SetFlag(ref _isAdapter, value); }
        }

        public bool IsSystem
        {
            get { return _isSystem; }
            set { SetField(ref _isSystem, value); }
        }

        public bool IsGigE
        {
            get { return _isGigE; }
            set { SetFlag(ref _isGigE, value); }
        }

        public bool IsUSB
        {
            get { return _isUSB; }
            set { SetFlag(ref _isUSB, value); }
        }

        public bool IsGigECamera
        {
            get { return _isGigECamera; }
            set { SetField(ref _isGigECamera, value); }
        }

        public bool IsUSBCamera
        {
            get { return _isUSBCamera; }
            set { SetField(ref _isUSBCamera, value); }
        }

        /// <summary>
        /// Cached streaming state, written by the control's polling timer.
        /// </summary>
        public bool IsStreaming
        {
            get { return _isStreaming; }
            set { SetField(ref _isStreaming, value); }
        }

        public bool IsUpdating
        {
            get { return _isUpdating; }
            set { SetField(ref _isUpdating, value); }
        }

        public bool BadSubnet
        {
            get { return _badSubnet; }
            set { SetFlag(ref _badSubnet, value); }
        }

        public bool WrongDriver
        {
            get { return _wrongDriver; }
            set { SetFlag(ref _wrongDriver, value); }
        }

        public bool IsUpdater
        {
            get { return _isUpdater; }
            set { SetFlag(ref _isUpdater, value); }
        }

        public bool IsIncompatible
        {
            get { return _isIncompatible; }
            set { SetFlag(ref _isIncompatible, value); }
        }

        public bool IsFilterDriverEnabled
        {
            get { return _isFilterDriverEnabled; }
            set { SetField(ref _isFilterDriverEnabled, value); }
        }

        public bool ShowContextMenu
        {
            get { return _showContextMenu; }
            set { SetField(ref _showContextMenu, value); }
        }

        public bool SavePersistentInProgress
        {
            get { return _savePersistentInProgress; }
            set { SetField(ref _savePersistentInProgress, value); }
        }

        public int SavePersistentProgressValue
        {
            get { return _savePersistentProgressValue; }
            set { SetField(ref _savePersistentProgressValue, value); }
        }

        public int FirmwareUpdateProgress
        {
            get { return _firmwareUpdateProgress; }
            set { SetField(ref _firmwareUpdateProgress, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetField(ref _isSelected, value); }
        }

        public IManagedCamera CameraObject
        {
            get { return _cameraObject; }
            set { SetFlag(ref _cameraObject, value); }
        }

        public IManagedInterface AdapterInterface
        {
            get { return _adapterInterface; }
            set { SetField(ref _adapterInterface, value); }
        }

        public ManagedSystem SystemObject
        {
            get { return _systemObject; }
            set { SetField(ref _systemObject, value); }
        }

        public GenApi.INodeMap TLNodeMap
        {
            get { return _tlNodeMap; }
            set { SetField(ref _tlNodeMap, value); }
        }

        public SpinSwitchLibrary.DeviceElement DeviceElementObject
        {
            get { return _deviceElementObject; }
            set { SetField(ref _deviceElementObject, value); }
        }

        public bool IsGigEAdapter
        {
            get { return _isAdapter && _isGigE; }
        }

        public bool IsUSBAdapter
        {
            get { return _isAdapter && _isUSB; }
        }

        /// <summary>
        /// The camera cannot be opened for control: another host holds it (access mode NoAccess
        /// or ReadOnly) while this process has not initialized it. A device on the wrong subnet
        /// reports the same access modes and is flagged by BadSubnet instead.
        /// </summary>
        public bool NoCCP
        {
            get
            {
                if (_cameraObject == null || _badSubnet)
                {
                    return false;
                }
                try
                {
                    if (_cameraObject.IsInitialized())
                    {
                        return false;
                    }
                    AccessMode accessMode = _cameraObject.GetAccessMode();
                    return accessMode == AccessMode.NoAccess || accessMode == AccessMode.ReadOnly;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The device cannot be used as it is: in use elsewhere, bound to a foreign driver, on the
        /// wrong subnet, not supported, or in updater mode.
        /// </summary>
        public bool IsBad
        {
            get { return NoCCP || _wrongDriver || _badSubnet || _isIncompatible || _isUpdater; }
        }

        /// <summary>
        /// Usable as it is. Adapters count as good too: the commands test IsGood together with
        /// IsGigEAdapter or with IsAdapter == false themselves.
        /// </summary>
        public bool IsGood
        {
            get { return !IsBad; }
        }

        public bool IsInitialized
        {
            get
            {
                try
                {
                    return _cameraObject != null && _cameraObject.IsInitialized();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Sets a member that one of the derived flags depends on and announces the flags too.
        /// </summary>
        private void SetFlag<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(propertyName);
            OnPropertyChanged("IsGigEAdapter");
            OnPropertyChanged("IsUSBAdapter");
            OnPropertyChanged("NoCCP");
            OnPropertyChanged("IsBad");
            OnPropertyChanged("IsGood");
            OnPropertyChanged("IsInitialized");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
