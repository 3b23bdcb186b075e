/*
 * Runs a camera's image grabbing on a dedicated high-priority thread. GrabLoop pulls each image,
 * updates the frame info, chunk data, frame rate, count and frame-ID gap logs, and passes the
 * image to the recorder when recording. It then puts the image in a single-slot back buffer
 * guarded by a mutex and signals the drawing window. The display side takes that image with
 * GetRawImage, which empties the slot and hands over ownership. StartCapture sets the run flag and
 * starts the thread. StopCapture clears the flag, wakes the window, joins the thread and ends
 * acquisition on the camera.
 */
using System;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Windows;
using log4net;
using log4net.Core;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Holds the geometry and format of the first frame of a run, plus the frame ID and timestamp
    /// of the latest frame.
    /// </summary>
    struct ImageInfo
    {
        public uint Width;
        public uint Height;
        public string PixelFormat;
        public uint BPP;
        public ulong Timestamp;
        public ulong FrameId;

        public ImageInfo(ImageInfo info)
        {
            this.Width = info.Width;
            this.Height = info.Height;
            this.PixelFormat = info.PixelFormat;
            this.BPP = info.BPP;
            this.Timestamp = info.Timestamp;
            this.FrameId = info.FrameId;
        }
    };

    class WPFCameraCaptureThread : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WPFCameraCaptureThread)); 

        readonly IManagedCamera _camera;
        readonly DXImageDrawingWindow _drawingWindow;
        private Thread _rawImageBackBufferThread;
        /// <summary>
        /// Holds at most one image, the newest one not yet taken. It is read and written only under
        /// _rawImageMutex. The buffer owns the image until GetRawImage hands it out.
        /// </summary>
        private IManagedImage _rawImageBackBuffer;
        private readonly Mutex _rawImageMutex;
        /// <summary>
        /// Marked volatile so the grab thread sees StopCapture clear it without taking the lock.
        /// </summary>
        private volatile bool _runStatus;
        readonly FrameRateCalculator _receivedFrameRate = new FrameRateCalculator(10);
        /// <summary>
        /// Reset by StartCapture, incremented only by the grab thread, and read through
        /// GrabbedImages without synchronization.
        /// </summary>
        private long _grabbedImages;
        private Point _cursorPosition;
        private ImageInfo _imageInfo;
        private ManagedChunkData _rawImageChunkData;
        private bool _isDisposed;
        /// <summary>
        /// A value of 0 means there is no earlier frame to compare against.
        /// </summary>
        private ulong _previousFrameID = 0;
        /// <summary>
        /// Holds a "[SN:id] " prefix for log lines, or an empty string when no ID is available.
        /// </summary>
        private String _serialNumber = "";

        internal delegate void RawImageGrabbedEvent(ref IManagedImage image);

        public WPFCameraCaptureThread(IManagedCamera initCamera, DXImageDrawingWindow window)
        {
            _camera = initCamera;
            _drawingWindow = window;
            _runStatus = false;
            _imageInfo = new ImageInfo();
            _rawImageMutex = new Mutex();
            _rawImageBackBuffer = null;
        }

        ~WPFCameraCaptureThread()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the Dispose() path releases the buffered image and the mutex and wakes the drawing
        /// window. The finalizer just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                if (_rawImageBackBuffer != null)
                {
                    _rawImageBackBuffer.Dispose();
                    _rawImageBackBuffer = null;
                }
                // Closed only after the buffer is released. Any later GetRawImage call or grab
                // loop pass that touches the mutex would then fail.
                _rawImageMutex.Close();
                // Signal DXImageDrawingWindow that this thread will no longer generate new image to display
                if (_drawingWindow != null)
                {
                    // Wakes the drawing window so it stops waiting for a frame that will not
                    // arrive.
                    _drawingWindow.SetImageReadyEvent();
                }
            }

            _isDisposed = true;
        }

        internal ImageInfo RawImageInfo
        {
            get { return _imageInfo; }
            set { _imageInfo = value; }
        }

        internal ManagedChunkData RawImageChunkData
        {
            get { return _rawImageChunkData; }
            set { _rawImageChunkData = value; }
        }

        internal Point CursorPosition
        {
            get { return _cursorPosition; }
            set { _cursorPosition = value; }
        }

        public long GrabbedImages
        {
            get { return _grabbedImages; }
        }

        /// <summary>
        /// With lockAndWait true, this blocks until the mutex is free. Otherwise it waits at most 1
        /// ms and returns null on contention. It also returns null when no new frame has arrived
        /// since the last call. The caller owns any image returned and must dispose it, because the
        /// slot is cleared and the grab loop will not dispose it.
        /// </summary>
        public IManagedImage GetRawImage(bool lockAndWait)
        {
            if (lockAndWait)
            {
                _rawImageMutex.WaitOne();
            }
            else
            {
                bool haveMutex = _rawImageMutex.WaitOne(1);
                if (!haveMutex) return null;
            }

            try
            {
                // Return what's in the Back Buffer that has been placed in it by the Image Grabbing Thread
                IManagedImage bufR = _rawImageBackBuffer;
                // Be sure no one else can access Back Buffer until the next completed Image has been moved to it by the Image Grabbing Thread
                _rawImageBackBuffer = null;
                return bufR;
            }
            finally
            {
                _rawImageMutex.ReleaseMutex();
            }
        }

        public void StartCapture()
        {
            // Locking on this serializes StartCapture with StopCapture.
            lock (this)
            {
                _runStatus = true;
                _grabbedImages = 0;

                try
                {
                    DeviceInformation deviceInfo = new DeviceInformation(_camera.GetTLDeviceNodeMap());
                    // A device ID such as "1234" gives the prefix "[SN:1234] ". An empty or null
                    // ID gives no prefix.
                    _serialNumber = string.IsNullOrEmpty(deviceInfo.DeviceID) ? "" : $"[SN:{deviceInfo.DeviceID}] ";
                }
                catch (Exception ex)
                {
                    log.Warn("There was a problem fetching DeviceID.", ex);
                    _serialNumber = "";
                }                
            }

            // The thread starts outside the lock. The run flag is already true, so GrabLoop enters
            // its loop at once.
            _rawImageBackBufferThread = new Thread(GrabLoop) {Priority = ThreadPriority.Highest };
            _rawImageBackBufferThread.Start();
        }

        public void StopCapture()
        {
            // Does nothing when not running. After an IO error ends the loop, the flag is still
            // true, so Join returns at once and acquisition is still ended.
            if (IsRunning())
            {
                lock (this)
                {
                    // Cleared first so the loop exits after its current GetNextImage call, which
                    // can wait up to its 1000 ms timeout.
                    _runStatus = false;
                    try
                    {
                        //Signal DXImageDrawingWindow that this thread will no longer generate new image to display
                        if (_drawingWindow != null)
                        {
                            _drawingWindow.SetImageReadyEvent();
                        }

                        // Blocks until GrabLoop returns. Errors here are logged and stopping
                        // continues.
                        _rawImageBackBufferThread.Join();
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Stop Capture thread end exception: {ex}");
                        PrintError(ex.Message);
                    }

                    try
                    {
                        _camera.EndAcquisition();
                    }
                    catch (Exception ex)
                    {
                        log.Error($"exception: {ex}");
                    }
                    log.Logger.Log(null, Level.Notice, $"{_serialNumber}Acquisition Ended. [{_grabbedImages}] images grabbed.", null);
                }
            }
        }

        public bool IsRunning()
        {
            return _runStatus;
        }

        /// <summary>
        /// In .NET Framework, this attribute lets the catch blocks below also catch corrupted-state
        /// exceptions such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void GrabLoop()
        {
            log.Debug($"{_serialNumber}Entering grab loop.");

            while (_runStatus)
            {
                IManagedImage rawImage = null;
                try
                {
                    // Get Next Image using Image Grabbing Thread instead of the Main thread to reduce the risk of GUI freezing
                    rawImage = _camera.GetNextImage(1000);

                    _receivedFrameRate.UpdateFrameRate();

                    // Get Properties from first grabbed image
                    if (_grabbedImages == 0)
                    {
                        _imageInfo.Width = rawImage.Width;
                        _imageInfo.Height = rawImage.Height;
                        _imageInfo.PixelFormat = rawImage.PixelFormatName;
                        _imageInfo.BPP = rawImage.BitsPerPixel;
                        _imageInfo.FrameId = rawImage.FrameID;
                        _imageInfo.Timestamp = rawImage.TimeStamp;
                    }
                    else
                    {
                        _imageInfo.FrameId = rawImage.FrameID;
                        _imageInfo.Timestamp = rawImage.TimeStamp;
                    }
                    _rawImageChunkData = rawImage.ChunkData;
                    _grabbedImages++;

                    // Example: previous ID 10 and current ID 13 give a difference of 3, which logs
                    // 2 missing IDs. A current ID of 0 or 1 is not checked. The unsigned
                    // difference wraps when IDs go backwards, but it is only used when the current
                    // ID is larger.
                    if (_previousFrameID != 0)
                    {
                        ulong currentFrameID = rawImage.FrameID;
                        ulong difference = currentFrameID - _previousFrameID;

                        if (currentFrameID != 0 && currentFrameID != 1)
                            if (currentFrameID > _previousFrameID && difference > 1)
                                log.Debug($"{_serialNumber} Frame grab loop detected missing {difference - 1} frame ID{(difference > 2 ? "s" : "")}.  FrameID: Current={currentFrameID}, Previous={_previousFrameID}");
                            else if (currentFrameID < _previousFrameID)
                                log.Debug($"{_serialNumber} Frame grab loop unexpectedly grab frame IDs in reverse order.  FrameID: Current={currentFrameID}, Previous={_previousFrameID}");
                    }
                    _previousFrameID = rawImage.FrameID;

                    // Incomplete frames have already been counted and have updated the frame rate
                    // and the previous ID before they are dropped.
                    if (rawImage.IsIncomplete)
                    {
                        log.Warn($"Image received with incomplete status \"{rawImage.ImageStatus.ToString()}\".");
                        if (!_drawingWindow.DisplayIncomplete)
                        {
                            // Dispose incomplete Image
                            rawImage.Dispose();
                            continue;
                        }
                    }

                    // Every frame kept this far goes to the recorder, whether or not it later
                    // reaches the back buffer.
                    if (_drawingWindow.RecordingInProgress)
                    {
                        _drawingWindow.RecorderControl.AppendImage(rawImage);
                    }

                    // Update Backbuffer
                    bool haveMutex = _rawImageMutex.WaitOne(1);
                    if (!haveMutex)
                    {
                        // Skip this image due to mutex contention
                        if (rawImage != null)
                        {
                            rawImage.Dispose();
                            rawImage = null;
                        }
                    }
                    else
                    {
                        try
                        {
                            // An unread older frame is disposed, so the display always gets the
                            // newest image and skips the ones in between.
                            if (_rawImageBackBuffer != null)
                            {
                                _rawImageBackBuffer.Dispose();
                                _rawImageBackBuffer = null;
                            }
                            _rawImageBackBuffer = rawImage;
                            // Cleared because the buffer now owns the image, so the catch blocks
                            // must not dispose it.
                            rawImage = null;
                            _drawingWindow.SetRawImageReadyEvent();
                        }
                        finally
                        {
                            _rawImageMutex.ReleaseMutex();
                        }
                    }
                }
                catch (SpinnakerException ex)
                {
                    // A frame that was not handed to the back buffer is released here.
                    if (rawImage != null) { rawImage.Dispose(); }
                    // Errors that arrive after stopping has begun are ignored. An IO error ends
                    // the thread but leaves _runStatus set.
                    if (_runStatus)
                    {
                        if (ex.ErrorCode == Error.SPINNAKER_ERR_TIMEOUT)
                        {
                            log.Debug($"{ex.Message}");
                        }
                        else if (ex.ErrorCode == Error.SPINNAKER_ERR_IO)
                        {
                            log.Error($"{ex.Message}");
                            log.Error("Stopping Image Grabbing Thread.");
                            return;
                        }
                        else
                        {
                            log.Error($"{ex.Message}");
                        }
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    // Disposes an image that was neither placed in the back buffer nor already
                    // disposed, then keeps looping.
                    if (rawImage != null) { rawImage.Dispose(); }
                    if (_runStatus)
                    {
                        log.Error($"{ex.Message}");
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Reports the rate measured in GrabLoop, including frames that were later dropped.
        /// </summary>
        public double GetReceivedFPS()
        {
            return (_receivedFrameRate.GetFrameRate());
        }

        private void PrintError(string error)
        {
        }
    }
}
