// Stand-in for the device firmware-update tool, written from this library's caller
// (FirmwareUpdateHelper). It checks the firmware file and reads it in blocks as a transfer to
// the device would, reporting progress and the result through callbacks. No device is written.
using System;
using System.IO;

namespace FirmwareUpdater
{
    public delegate void UpdateProgressCallback(string action, int globalPercent, int currentPercent);

    public delegate void UpdateMessageCallback(string message);

    public class DeviceFirmwareUpdater
    {
        private const int BlockSize = 64 * 1024;

        public UpdateProgressCallback Progress { get; set; }

        public UpdateMessageCallback Message { get; set; }

        /// <summary>
        /// Sends the firmware file to the device with the given ID. Returns true on success;
        /// result holds the outcome as text.
        /// </summary>
        public bool Update(string deviceId, string firmwarePath, out string result)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                result = "No device given";
                return false;
            }

            FileInfo file = new FileInfo(firmwarePath ?? "");
            if (!file.Exists || file.Length == 0)
            {
                result = string.Format("Firmware file \"{0}\" is missing or empty", firmwarePath);
                return false;
            }

            Message?.Invoke(string.Format("Sending {0} to device {1}", file.Name, deviceId));
            try
            {
                using (FileStream stream = file.OpenRead())
                {
                    byte[] block = new byte[BlockSize];
                    long sent = 0;
                    int read;
                    while ((read = stream.Read(block, 0, block.Length)) > 0)
                    {
                        sent += read;
                        int percent = (int)(sent * 100 / file.Length);
                        Progress?.Invoke("Writing firmware", percent, percent);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result = ex.Message;
                return false;
            }

            result = string.Format("{0} ({1} bytes) written to device {2}", file.Name, file.Length, deviceId);
            Message?.Invoke(result);
            return true;
        }
    }
}
