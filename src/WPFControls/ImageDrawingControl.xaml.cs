using System;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// The public image display. It hosts the internal DXImageDrawingWindow and hands a host
    /// program the calls it needs to show a camera. Every call goes to the inner window on the UI
    /// thread.
    /// </summary>
    public partial class ImageDrawingControl : UserControl, IDrawingControl
    {
        private readonly DXImageDrawingWindow _drawingWindow;

        /// <summary>
        /// Raised when a display setting that the host may persist changes (rotation, colour
        /// processing, polarization view, drawing, stretch, hold, incomplete images).
        /// </summary>
        public event Action OnSettingsChanged;

        /// <summary>
        /// Raised after every drawn frame and mouse move with the current stream information.
        /// </summary>
        public event Action<ImageStreamInformation> OnUpdateStreamInformation;

        public ImageDrawingControl()
        {
            InitializeComponent();

            _drawingWindow = new DXImageDrawingWindow();
            _drawingWindow.OnSettingsChanged += DrawingWindow_OnSettingsChanged;
            // The inner window gathers stream information, the pixel readout and the inference
            // label only while its event has a subscriber, so the wrapper always subscribes.
            _drawingWindow.OnUpdateStreamInformation += DrawingWindow_OnUpdateStreamInformation;
            m_rootGrid.Children.Add(_drawingWindow);
        }

        public bool SetCamera(IManagedCamera camera, bool BeginAcquisition = true)
        {
            return _drawingWindow.SetCamera(camera, BeginAcquisition);
        }

        public void Start()
        {
            _drawingWindow.Start();
        }

        public bool Stop()
        {
            return _drawingWindow.Stop();
        }

        public bool Snap()
        {
            return _drawingWindow.Snap();
        }

        public void SaveImage()
        {
            _drawingWindow.SaveImage();
        }

        public void Disconnect()
        {
            _drawingWindow.Disconnect();
        }

        public void CleanUp()
        {
            _drawingWindow.CleanUp();
        }

        public void ToggleHistogramWindow()
        {
            _drawingWindow.ToggleHistogramWindow();
        }

        public void ToggleRecordingWindow()
        {
            _drawingWindow.ToggleRecordingWindow();
        }

        public void ToggleLoupeTool()
        {
            _drawingWindow.ToggleLoupeTool();
        }

        /// <summary>
        /// True while the live display is running.
        /// </summary>
        public bool IsStarted
        {
            get { return _drawingWindow.IsStarted; }
        }

        private void DrawingWindow_OnSettingsChanged()
        {
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void DrawingWindow_OnUpdateStreamInformation(ImageStreamInformation information)
        {
            if (OnUpdateStreamInformation != null) { OnUpdateStreamInformation(information); }
        }
    }
}
