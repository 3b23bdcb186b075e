using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Records the frames appended while recording is on, each as a numbered PNG file in the
    /// chosen folder. AppendImage is called from the grab thread with images the caller disposes
    /// right afterwards, so each frame is written before the call returns.
    /// </summary>
    public partial class RecorderControl : UserControl
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RecorderControl));

        private const string FileExtension = ".png";

        private readonly object _saveLock = new object();
        private IManagedCamera _camera;
        private volatile bool _recordingInProgress;
        private string _filePrefix = "";
        private long _frameCount;
        private int _countUpdatePending;

        public RecorderControl()
        {
            InitializeComponent();
            m_txt_folder.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        /// <summary>
        /// The camera whose frames are recorded; its serial number starts the file names.
        /// </summary>
        public IManagedCamera CameraObject
        {
            set { _camera = value; }
        }

        /// <summary>
        /// Read from the grab thread for every frame.
        /// </summary>
        public bool RecordingInProgress
        {
            get { return _recordingInProgress; }
        }

        public void AppendImage(IManagedImage image)
        {
            if (!_recordingInProgress || image == null)
            {
                return;
            }

            try
            {
                lock (_saveLock)
                {
                    // Stop may have run while this thread waited for the lock.
                    if (!_recordingInProgress)
                    {
                        return;
                    }

                    string fileName = string.Format("{0}{1:D6}{2}", _filePrefix, _frameCount, FileExtension);
                    image.Save(fileName);
                    _frameCount++;
                }
                PostFrameCount();
            }
            catch (Exception ex)
            {
                log.Error("Recording stopped: unable to save a frame.", ex);
                _recordingInProgress = false;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowRecordingState();
                    m_txt_status.Text = ex.Message;
                }));
            }
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = m_txt_folder.Text;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    m_txt_folder.Text = dialog.SelectedPath;
                }
            }
        }

        private void OnRecordClick(object sender, RoutedEventArgs e)
        {
            if (_recordingInProgress)
            {
                // Taking the lock waits for a frame being written, so none is written after this.
                lock (_saveLock)
                {
                    _recordingInProgress = false;
                }
                m_txt_status.Text = string.Format("Saved {0} frames.", Interlocked.Read(ref _frameCount));
            }
            else
            {
                try
                {
                    string folder = m_txt_folder.Text.Trim();
                    Directory.CreateDirectory(folder);
                    lock (_saveLock)
                    {
                        _filePrefix = Path.Combine(folder, string.Format("{0}{1:yyyyMMdd-HHmmss}-", CameraPrefix(), DateTime.Now));
                        _frameCount = 0;
                        _recordingInProgress = true;
                    }
                    m_txt_status.Text = "Recording...";
                }
                catch (Exception ex)
                {
                    log.Warn("Unable to start recording.", ex);
                    m_txt_status.Text = ex.Message;
                }
            }

            ShowRecordingState();
        }

        private string CameraPrefix()
        {
            try
            {
                if (_camera != null)
                {
                    string id = new DeviceInformation(_camera.GetTLDeviceNodeMap()).DeviceID;
                    if (!string.IsNullOrEmpty(id))
                    {
                        return id + "-";
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Unable to read the camera serial number for recording.", ex);
            }

            return "";
        }

        private void ShowRecordingState()
        {
            btn_record.Content = _recordingInProgress ? "Stop Recording" : "Start Recording";
            m_txt_folder.IsEnabled = !_recordingInProgress;
            btn_browse.IsEnabled = !_recordingInProgress;
            m_txt_frameCount.Text = Interlocked.Read(ref _frameCount).ToString();
        }

        /// <summary>
        /// At most one count update waits on the dispatcher, so fast streams do not flood it.
        /// </summary>
        private void PostFrameCount()
        {
            if (Interlocked.Exchange(ref _countUpdatePending, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    Interlocked.Exchange(ref _countUpdatePending, 0);
                    m_txt_frameCount.Text = Interlocked.Read(ref _frameCount).ToString();
                }));
            }
        }
    }
}
