/*
 * Holds one ImageStreamInformation that several update methods fill in field by field, and gives
 * readers a copy taken under the same lock, so a reader never sees an update half applied. Every
 * update and the snapshot take the single _lock. UpdateInfoData reads the camera's node map
 * outside the lock and only stores the results under it. Null strings, whether passed in or read
 * from the camera, are stored as empty strings.
 */
using System;
using SpinnakerNET.GUI.WPFControls;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// Collects a stream's information as the image display reports it, and hands out consistent
    /// snapshots of it.
    /// </summary>
    internal class StreamInformationTracker
    {
        private readonly object _lock = new object();
        private readonly ImageStreamInformation _info = new ImageStreamInformation();
        /// <summary>
        /// The camera whose model and serial are now in _info; compared by reference, so a
        /// different object for the same device reads the node map again.
        /// </summary>
        private IManagedCamera _infoCamera;

        /// <summary>
        /// A copy of the current values; later updates do not change it.
        /// </summary>
        public ImageStreamInformation StreamInfo
        {
            get
            {
                lock (_lock)
                {
                    return _info.Copy();
                }
            }
        }

        public void UpdateFrameRates(double processed, double displayed, double received)
        {
            lock (_lock)
            {
                _info.ProcessedFrameRate = processed;
                _info.DisplayedFrameRate = displayed;
                _info.ReceivedFrameRate = received;
            }
        }

        internal void UpdateImageInfo(ImageInfo imageInfo)
        {
            lock (_lock)
            {
                _info.ImageWidth = imageInfo.Width;
                _info.ImageHeight = imageInfo.Height;
                _info.PixelFormat = imageInfo.PixelFormat ?? "";
                _info.BitsPerPixel = imageInfo.BPP;
                _info.ImageTimestamp = imageInfo.Timestamp;
                _info.FrameId = imageInfo.FrameId;
            }
        }

        /// <summary>
        /// Reads the camera's model and serial number (once per camera) and, when asked, stamps
        /// the local time of this update.
        /// </summary>
        public void UpdateInfoData(IManagedCamera camera, bool updateTimestamp)
        {
            string model = null;
            string serial = null;
            bool newCamera;
            lock (_lock)
            {
                // This first lock only decides whether the camera changed; a null camera never
                // counts as new, so model and serial keep their last values.
                newCamera = camera != null && !ReferenceEquals(camera, _infoCamera);
            }

            // The node-map read happens outside the lock, so a slow device query does not hold up
            // frame-rate, cursor or zoom updates; if two threads pass the same new camera, both
            // read it and the later store wins.
            if (newCamera)
            {
                DeviceInformation deviceInfo = new DeviceInformation(camera.GetTLDeviceNodeMap());
                model = deviceInfo.DeviceModelName;
                serial = deviceInfo.DeviceID;
            }

            lock (_lock)
            {
                // newCamera is reused from the first check rather than recomputed, so the values
                // read above are stored even if another thread stored a camera in between.
                if (newCamera)
                {
                    _infoCamera = camera;
                    _info.DeviceModelName = model ?? "";
                    _info.DeviceSerialNumber = serial ?? "";
                }
                if (updateTimestamp)
                {
                    _info.LastUpdateTime = DateTime.Now;
                }
            }
        }

        public void UpdateCursorPositions(string position, string pixelValue)
        {
            lock (_lock)
            {
                _info.CursorPosition = position ?? "";
                _info.PixelValue = pixelValue ?? "";
            }
        }

        public void UpdateZoomLevel(string zoomLevel)
        {
            lock (_lock)
            {
                _info.ZoomLevel = zoomLevel ?? "";
            }
        }

        public void UpdateDisplaySize(string displaySize)
        {
            lock (_lock)
            {
                _info.DisplaySize = displaySize ?? "";
            }
        }
    }
}
