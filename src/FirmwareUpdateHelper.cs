using System;
using FirmwareUpdater;

namespace SpinnakerNET.GUI
{
    internal delegate void FirmwareUpdateProgressHandler(string serial, string action, int globalPercent, int currentPercent);

    internal delegate void FirmwareUpdateMessageHandler(string serial, string message);

    internal delegate void FirmwareUpdateCompletedHandler(bool success, string serial, string result);

    /// <summary>
    /// Updates the firmware of the device described by Info from the file at Path. Progress,
    /// messages and the result are reported through the events; UpdatedCompleted is raised once
    /// per update.
    /// </summary>
    internal class FirmwareUpdateHelper
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FirmwareUpdateHelper));

        public FirmwareUpdateHelper()
        {
        }

        public event FirmwareUpdateProgressHandler ProgressChanged;

        public event FirmwareUpdateMessageHandler ReceiveUpdatorMessage;

        public event FirmwareUpdateCompletedHandler UpdatedCompleted;

        /// <summary>
        /// Path of the firmware file.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The device to update; its DeviceID is the serial reported with every event.
        /// </summary>
        public DeviceInformation Info { get; set; }

        /// <summary>
        /// Runs the update on the calling thread and returns when it has finished.
        /// </summary>
        public void DoFirmwareUpdate()
        {
            string serial = Info != null ? Info.DeviceID : "";
            DeviceFirmwareUpdater updater = new DeviceFirmwareUpdater();
            updater.Progress = (action, globalPercent, currentPercent) => OnProgressChanged(serial, action, globalPercent, currentPercent);
            updater.Message = message =>
            {
                FirmwareUpdateMessageHandler handler = ReceiveUpdatorMessage;
                if (handler != null)
                {
                    handler(serial, message);
                }
            };

            string result;
            bool success = updater.Update(serial, Path, out result);
            Complete(success, serial, result);
        }

        private void OnProgressChanged(string serial, string action, int globalPercent, int currentPercent)
        {
            FirmwareUpdateProgressHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(serial, action, globalPercent, currentPercent);
            }
        }

        private void Complete(bool success, string serial, string result)
        {
            if (success)
            {
                log.Info(String.Format("[SN:{0}] Firmware update finished: {1}", serial, result));
            }
            else
            {
                log.Warn(String.Format("[SN:{0}] Firmware update failed: {1}", serial, result));
            }

            FirmwareUpdateCompletedHandler handler = UpdatedCompleted;
            if (handler != null)
            {
                handler(success, serial, result);
            }
        }
    }
}
