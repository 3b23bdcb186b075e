/*
 * Displays a camera stream from an IManagedCamera in a WPF user control, with zoom, pan, rotation,
 * crosshair, loupe, inference label, polarization and color-processing options driven from a
 * context menu. Live capture is a two-stage pipeline: a WPFCameraCaptureThread supplies raw
 * frames, and the convert BackgroundWorker wakes on _rawImageReadyEvent and converts each frame to
 * BGRa8 straight into the back buffer of one of two WriteableBitmaps. It then signals
 * _imageReadyEvent, on which the drawing BackgroundWorker shows that bitmap on the UI thread. Both
 * workers share the bitmap indices, the _keepAlive flag and the latest raw and converted images,
 * which have their own mutexes and are reused for pixel readouts, saving, the histogram and
 * recording. SetCamera must run first to attach the camera and build the workers;
 * Start/StopCapture drive live capture, while Snap takes one frame through a separate worker with
 * the camera briefly in a single-frame acquisition mode.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.TextFormatting;
using static SpinnakerNET.GUI.WPFControls.DXImageDrawingWindow;
using System.Collections.Generic;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using System.Windows.Controls.Primitives;
using SpinnakerNET.GUI.WinFormControls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    ///     Interaction logic for DXImageDrawingWindow.xaml
    /// </summary>
    internal partial class DXImageDrawingWindow : UserControl, IDrawingControl, INotifyPropertyChanged
    {
        #region Logger

        /// <summary>
        /// Shared by every instance and written under the ImageDrawingControl logger name; each
        /// message is prefixed with the instance's _serialNumber so lines from several cameras can
        /// be told apart.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ImageDrawingControl));

        #endregion

        #region Class Members

        /// <summary>
        /// Ticked once per pass of the drawing loop, after any FPS throttling, so it reports what
        /// is actually shown; its elapsed-time clock also drives the throttle in
        /// DrawingWorkerDoWork.
        /// </summary>
        private readonly FrameRateCalculator _displayedFrameRate = new FrameRateCalculator(10);

        /// <summary>
        /// Ticked by the convert worker after each conversion attempt; UpdateStreamInformation
        /// reports it beside the displayed rate, and the FPS dialog is prefilled from it.
        /// </summary>
        private readonly FrameRateCalculator _processedFrameRate = new FrameRateCalculator(10);

        /// <summary>
        /// Auto-reset signal: each SetRawImageReadyEvent call releases ConvertWorkerDoWork for
        /// exactly one raw frame. StopCapture sets it once more so a worker blocked in WaitOne can
        /// see the cancellation and leave its loop.
        /// </summary>
        private AutoResetEvent _rawImageReadyEvent;

        /// <summary>
        /// Auto-reset hand-off from the convert worker to the drawing worker, one set per converted
        /// frame. StartCapture disposes it and creates a fresh instance just before starting the
        /// drawing worker.
        /// </summary>
        private AutoResetEvent _imageReadyEvent;

        /// <summary>
        /// Splash image shown whenever no camera frame is on screen; many checks compare
        /// m_displayArea.Source with this exact reference to tell logo mode from image mode.
        /// </summary>
        private BitmapSource _logo = null;

        /// <summary>
        /// Last RGB readout text, written by the drawing worker and read on the UI thread; always
        /// accessed through ConvertedImagePixelValue, which holds _pixelValueMutex.
        /// </summary>
        private string _pixelValue = "";

        private IManagedCamera _camera = null;

        private StreamInformationTracker _informationTracker;

        /// <summary>
        /// Created by StartCapture or the snap worker with this control as owner, and disposed and
        /// set to null by StopCapture; OnUpdateImageInformation publishes nothing while it is null.
        /// </summary>
        private WPFCameraCaptureThread _cameraThread;

        /// <summary>
        /// Non-null once RegisterPixelFormatCallback has run for the current camera;
        /// UnRegisterPixelFormatCallback clears it so the next camera can register again.
        /// </summary>
        private INodeMap _nodeMap = null;

        private readonly System.Windows.Forms.SaveFileDialog _saveImageDialog;

        /// <summary>
        /// Gates the pixel-value part of the readout in UpdateBasicInfo; set through
        /// SetCursorTracking.
        /// </summary>
        private bool _trackPixel = true;

        private readonly Mutex _pixelValueMutex;

        private DeviceInformation _devInfo;

        private string _serialNumber = "";

        /// <summary>
        /// True from the end of a successful StartCapture until the end of StopCapture;
        /// StartCapture refuses to run while it is set, and StopCapture returns at once when it is
        /// clear and no snap is busy.
        /// </summary>
        private bool _isCameraCapturing = false;

        /// <summary>
        /// Exposed as IsStarted; Snap refuses to run while it is set, so a single-frame snap never
        /// overlaps live capture.
        /// </summary>
        private bool _isStarted = false;

        private bool _stretchToFitEnabled = false;

        /// <summary>
        /// True while the camera is acquiring for live capture or a snap;
        /// SnapOperationWorker_RunWorkerCompleted ends acquisition only when the snap worker
        /// returned before clearing it.
        /// </summary>
        private bool _capturingImage = false;

        private bool _drawCrosshair = false;

        /// <summary>
        /// When false the drawing loop still runs and updates statistics, but shows the logo
        /// instead of frames.
        /// </summary>
        private bool _enableDrawingImage = true;

        private bool _enableLoupeTool = false;

        private bool _enablePolarization = true;

        private bool _displayIncomplete = false;

        /// <summary>
        /// Output size of the displayed image after polarization processing, which can differ from
        /// the sensor size; the stride is width × 4 bytes for Bgr32.
        /// </summary>
        private uint _imageWidth = 0;

        private uint _imageHeight = 0;

        private uint _imageStride = 0;

        /// <summary>
        /// True while the pointer is over the viewbox; lets OnMouseLeftButtonUp keep the cursor
        /// hidden when the loupe is on.
        /// </summary>
        private bool _inViewbox = false;

        /// <summary>
        /// Placeholders only: PreCreateCrossHair replaces both lines with the instances actually
        /// added to imagegrid.
        /// </summary>
        private Line _horizontal = new Line();

        private Line _vertical = new Line();

        /// <summary>
        /// Run flag for both workers and guard for UI callbacks during shutdown; StartCapture sets
        /// it and StopCapture clears it. Loops re-check it after each blocking wait, since a wait
        /// can return after the session ended.
        /// </summary>
        private bool _keepAlive = false;

        /// <summary>
        /// Frames drawn since the drawing worker last started; zero triggers the first-frame zoom
        /// in the drawing loop, and StopCapture shows the logo when nothing was drawn.
        /// </summary>
        private int _imageCounter = 0;

        /// <summary>
        /// Rotation in degrees for rotateTransform whenever a real image is shown; remembered while
        /// the logo is up so StartCapture, the snap and the hold handler can reapply it.
        /// </summary>
        private uint _rotationAngle = 0;

        /// <summary>
        /// Set when a frame arrives at a new output size; the next drawn frame refits (if stretch
        /// is on) and clears it.
        /// </summary>
        private bool _imageSizeChanged = false;

        /// <summary>
        /// Ensures scrollViewer_Loaded fits the logo only once for the lifetime of the control.
        /// </summary>
        private bool _scrollViewerResizeHandled = false;

        /// <summary>
        /// Acquisition mode saved before a snap switches to single-frame mode; restored in
        /// SnapOperationWorker_RunWorkerCompleted.
        /// </summary>
        private EnumValue _tempAcquisitionNodeValue = null;

        /// <summary>
        /// Point of imagegrid that sat at the viewport centre when the zoom last changed;
        /// OnScrollViewerScrollChanged scrolls so that point stays centred once the extent changes.
        /// </summary>
        private Point? _lastCenterPositionOnTarget;

        /// <summary>
        /// Point of imagegrid under the mouse before a wheel zoom; it takes priority over the
        /// centre point and is consumed by the next extent change.
        /// </summary>
        private Point? _lastMousePositionOnTarget;

        /// <summary>
        /// Drag anchor in scrollviewer coordinates while the left button is held; null when not
        /// panning.
        /// </summary>
        private Point? _lastDragPoint;

        private ColorProcessingAlgorithm _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR;

        // Default rotation angle of the image
        private RotationAngle _angle = RotationAngle._0;

        /// <summary>
        /// WPF format of the render bitmaps: the live path always sets Bgr32, while the snap path
        /// maps it from the converted image's pixel format.
        /// </summary>
        private System.Windows.Media.PixelFormat _pixelFormatToUse;

        // option for save image file type
        private bool _saveImageAsDisplayed = false;

        /// <summary>
        /// Scale applied to scaleTransform, 1.0 meaning 100 %; always set through the ZoomLevel
        /// property so the bitmap scaling mode follows it.
        /// </summary>
        private double _zoomLevel = 1.0;

        /// <summary>
        /// Zoom saved when stretch-to-fit is turned on, restored when it is turned off without a
        /// wheel gesture.
        /// </summary>
        private double _oldZoomLevel;

        /// <summary>
        /// Zoom band edges: a zoom between two edges steps by the _zoomRate entry of the lower
        /// edge. For example 1.0 lies in [0.5, 2] and steps by 0.125; 4.0 lies in [2, 8] and steps
        /// by 2. The first and last entries are the minimum and maximum zoom.
        /// </summary>
        private readonly double[] _zoomRange = { 0.0625, 0.5, 2, 8, 64 };

        /// <summary>
        /// Step size per band, indexed by the band's lower edge in _zoomRange; one entry shorter
        /// because no band starts at the maximum.
        /// </summary>
        private readonly double[] _zoomRate = { 0.0625, 0.125, 2, 8 };

        /// <summary>
        /// Index of the maximum-zoom entry in _zoomRange.
        /// </summary>
        private const int ZoomRangeEnd = 4;

        /// <summary>
        /// Band indices from the latest search in CalculateZoom or SetStretchToFit; they are
        /// fields, so an index not reassigned by a search keeps its previous value.
        /// </summary>
        private int _upperZoomIndex;

        private int _lowerZoomIndex;

        /// <summary>
        /// Set by a wheel zoom while stretch-to-fit is on, so the next SetStretchToFit(false) snaps
        /// the fitted zoom to the step grid instead of restoring _oldZoomLevel; _zoomIn records the
        /// wheel direction.
        /// </summary>
        private bool _zoomStretchToFit = false;

        private bool _zoomIn;

        /// <summary>
        /// These three flags together choose the image's bitmap scaling mode in
        /// UpdateBitMapScalingMode.
        /// </summary>
        private bool _noColorProcessing = false;

        private bool _bayerFormat = false;

        private bool _compressDisplay = false;

        /// <summary>
        /// Mode last applied, so the render option is only touched when the combined result
        /// changes.
        /// </summary>
        private bool _previousCompressionStatus = false;

        /// <summary>
        /// Replaced with fresh workers by SetCamera, which wires their DoWork handlers and
        /// cancellation support.
        /// </summary>
        private BackgroundWorker _convertWorker = new BackgroundWorker();

        private BackgroundWorker _drawingWorker = new BackgroundWorker();

        /// <summary>
        /// Application-wide settings object, applied once in the constructor and written back by
        /// SaveSettings.
        /// </summary>
        private readonly PersistentSettings _settings;

        private LoupeControl _loupeControl;

        // Double buffered rendering bitmaps
        private IntPtr _renderedBitmapBackBuffer;

        /// <summary>
        /// Index of the bitmap on screen, which also holds the latest converted frame; it is always
        /// the other bitmap from _nextRenderedBitmapIndex, since they start at 0 and 1 and flip
        /// together.
        /// </summary>
        private uint _renderedBitmapIndex;

        /// <summary>
        /// Index of the bitmap the convert worker fills next.
        /// </summary>
        private uint _nextRenderedBitmapIndex;

        /// <summary>
        /// Pair of bitmaps created on the UI thread by InitializeRenderBitmap; null until the first
        /// frame or snap, and again after Disconnect.
        /// </summary>
        private WriteableBitmap[] _renderedBitmap;

        /// <summary>
        /// Size the bitmaps were created for; it starts at 0×0, so the first non-empty frame always
        /// differs and allocates the pair.
        /// </summary>
        private System.Windows.Size _lastImageSize;

        /// <summary>
        /// HighQuality smoothing is used only when all three hold: no color processing, a Bayer
        /// pixel format and a zoom below 100 %, that is, a raw mosaic shown shrunk; otherwise
        /// NearestNeighbor keeps pixels crisp. Example: a Bayer camera with color processing off at
        /// zoom 0.5 gets HighQuality, at zoom 1 NearestNeighbor.
        /// </summary>
        private void UpdateBitMapScalingMode()
        {
            var newMode =(_noColorProcessing && _bayerFormat && _compressDisplay);
            if (_previousCompressionStatus != newMode){
                _previousCompressionStatus = newMode;
                RenderOptions.SetBitmapScalingMode(m_displayArea, newMode ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            }
        }
        /// <summary>
        /// Set by the ZoomLevel setter (true below 100 %); this and the next two setters each
        /// recompute the scaling mode.
        /// </summary>
        public bool CompressDisplay
        {
            get
            {
                return _compressDisplay;
            }
            set
            {
                _compressDisplay = value;
                UpdateBitMapScalingMode();
            }
        }

        public bool NoColorProcessing
        {
            get
            {
                return _noColorProcessing;
            }
            set
            {
                _noColorProcessing = value;
                UpdateBitMapScalingMode();
            }
        }

        public bool BayerFormat
        {
            get
            {
                return _bayerFormat;
            }
            set
            {
                _bayerFormat = value;
                UpdateBitMapScalingMode();
            }
        }

        /// <summary>
        /// Polarization settings and image helper shared by the convert worker, the snap worker and
        /// the polarization menu; exposed read-only as PolarHandle.
        /// </summary>
        Polarization _polarHandle = new Polarization();
        /// <summary>
        /// Menu captions for the polarization items, published through PropertyChanged; their
        /// wording is chosen by the pixel-format callback for Polarized8 or BayerRGPolarized8.
        /// </summary>
        private string _quarterDOLPTitle;
        private string _quarterAOPTitle;
        private string _fullDOLPTitle;
        private string _fullAOPTitle;

        /// <summary>
        /// Raised after any user-facing option changes so the host can record the settings.
        /// </summary>
        public event Action OnSettingsChanged;

        /// <summary>
        /// Raised with the tracker's stream statistics after drawn frames, snaps and mouse moves,
        /// but only while a capture thread exists.
        /// </summary>
        internal event UpdateStreamInformationEvent OnUpdateStreamInformation;

        /// <summary>
        /// Raised when a snap completes, and also when StopCapture cancels a busy snap.
        /// </summary>
        internal event SnapOperationFinishedEvent OnSnapOperationFinished;

        /// <summary>
        /// Bindings use this control as DataContext, so each setter below calls this to refresh
        /// them.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private System.Windows.Point _cursorPosition;

        /// <summary>
        /// Cursor position in m_displayArea coordinates, written by UpdateBasicInfo on the UI
        /// thread and read by the drawing worker to pick the pixel to sample.
        /// </summary>
        internal System.Windows.Point CursorPosition
        {
            get { return _cursorPosition; }
            set { _cursorPosition = value; }
        }

        /// <summary>
        /// Serializes the readout between the drawing worker (writer) and UpdateBasicInfo (reader);
        /// an exception inside yields an empty string on read or drops the write.
        /// </summary>
        internal string ConvertedImagePixelValue
        {
            get
            {
                try
                {
                    _pixelValueMutex.WaitOne();
                    return _pixelValue;
                }
                catch
                {
                    return "";
                }
                finally
                {
                    _pixelValueMutex.ReleaseMutex();
                }
            }
            set
            {
                try
                {
                    _pixelValueMutex.WaitOne();
                    _pixelValue = value;
                }
                catch
                {
                }
                finally
                {
                    _pixelValueMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Each latest image has its own mutex; the convert worker swaps images under them, while
        /// saving, stopping and snapping copy or replace them under the same locks.
        /// </summary>
        private readonly Mutex _currentConvertedImageMutex;
        /// <summary>
        /// Latest BGRa8 image; in live capture its pixels are the back buffer of
        /// _renderedBitmap[_renderedBitmapIndex], while a snap allocates it with its own buffer.
        /// </summary>
        private IManagedImage _currentConvertedImage;
        private readonly Mutex _currentRawImageMutex;
        /// <summary>
        /// Latest raw frame, owned by this control and disposed whenever it is replaced.
        /// </summary>
        private IManagedImage _currentRawImage;
        /// <summary>
        /// Created on the first Snap call and reused for later snaps.
        /// </summary>
        private BackgroundWorker _snapOperationWorker;

        // FPS control:
        private bool _limitDisplayedFPS;
        /// <summary>
        /// Target display rate in frames per second from the FPS dialog; _desiredFPSInterval is its
        /// period in milliseconds, e.g. 25 fps gives 40 ms.
        /// </summary>
        private float _desiredDisplayedFPS;
        private float _desiredFPSInterval;
        /// <summary>
        /// Created on first use and hidden rather than closed, so its values persist between
        /// openings.
        /// </summary>
        private DisplayedFPSControl _fpsControl;

        // Cross hair
        private CrosshairControl _crosshairControl;
        /// <summary>
        /// Modeless heatmap settings window; non-null only while it is open.
        /// </summary>
        private HeatmapControl _heatMapControl;

        // Inference label control
        private TextBlock _inferenceTextLabel;
        /// <summary>
        /// Whether the inference label is overlaid; loaded and saved with the persistent settings.
        /// </summary>
        private bool _inferenceLabelEnable = false;
        private InferenceControl _inferenceControl;

        /// <summary>
        /// Histogram and recorder windows are created on first toggle and afterwards hidden instead
        /// of closed, so each control is reused.
        /// </summary>
        private Window _histogramWindow;
        private HistogramControlInternal _histogramControl;
        private Window _recordingWindow;
        private RecorderControl _recorderControl;

        /// <summary>
        /// True only while the recorder window exists and its control reports recording; snapped
        /// frames are appended to it then.
        /// </summary>
        internal bool RecordingInProgress
        {
            get { return _recordingWindow != null && _recorderControl != null && _recorderControl.RecordingInProgress; }
        }

        /// <summary>
        /// True while the histogram window is visible; the convert worker pushes every frame to it
        /// then.
        /// </summary>
        internal bool HistogramInSession
        {
            get { return _histogramWindow != null && _histogramWindow.IsVisible; }
        }

        internal RecorderControl RecorderControl
        {
            get { return _recorderControl; }
        }

        internal HistogramControlInternal HistogramControl
        {
            get { return _histogramControl; }
        }

        internal delegate void SnapOperationFinishedEvent();

        internal delegate void UpdateStreamInformationEvent(ImageStreamInformation information);

        /// <summary>
        /// Bound error overlay, collapsed by default and switched by SetErrorTextMessage.
        /// </summary>
        private Visibility _errorTextVisibility = Visibility.Collapsed;

        public Visibility ErrorTextVisibility
        {
            get { return _errorTextVisibility; }
            set
            {
                _errorTextVisibility = value;
                NotifyPropertyChanged("ErrorTextVisibility");
            }
        }

        private string _errorTextMessage = string.Empty;

        public string ErrorTextMessage
        {
            get { return _errorTextMessage; }
            set { _errorTextMessage = value; NotifyPropertyChanged("ErrorTextMessage"); }
        }

        /// <summary>
        /// Set from the draw menu through EnableDrawImage; the drawing worker reads the backing
        /// field on every pass.
        /// </summary>
        public bool DrawImageEnable
        {
            get { return _enableDrawingImage; }
            set
            {
                _enableDrawingImage = value;
                NotifyPropertyChanged("DrawImageEnable");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// Only records the flag and notifies; SetStretchToFit does the actual fitting.
        /// </summary>
        public bool StretchToFitEnable
        {
            get { return _stretchToFitEnabled; }
            set
            {
                _stretchToFitEnabled = value;
                NotifyPropertyChanged("StretchToFitEnable");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// Stored in the hold menu item's check state; StopCapture and Stop use it to decide
        /// whether the last frame stays on screen and can be saved.
        /// </summary>
        public bool HoldImageEnable { get { return m_dp_contextmenu_hold.IsChecked; } set { m_dp_contextmenu_hold.IsChecked = value; } }

        public bool DisplayIncomplete
        {
            get { return _displayIncomplete; }
            set
            {
                _displayIncomplete = value;
                NotifyPropertyChanged("DisplayIncomplete");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        public bool PolarizationEnable
        {
            get { return _enablePolarization; }
            set
            {
                _enablePolarization = value;
                NotifyPropertyChanged("PolarizationEnable");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// Paints at once only when a camera is attached and an image is shown; otherwise the flag
        /// waits until StartCapture or a snap applies it through SetDrawCrosshair.
        /// </summary>
        public bool CrosshairDraw
        {
            get { return _drawCrosshair; }
            set
            {
                _drawCrosshair = value;
                if (_camera != null && NotShowingLogo())
                {
                    SetDrawCrosshair(value);
                }
                NotifyPropertyChanged("CrosshairDraw");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        public bool LoupeToolEnable
        {
            get { return _enableLoupeTool; }
            set
            {
                _enableLoupeTool = value;
                NotifyPropertyChanged("LoupeToolEnable");
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// Same pattern as CrosshairDraw; showing the label with empty text keeps whatever text and
        /// style it had.
        /// </summary>
        public bool InferenceLabelEnable
        {
            get { return _inferenceLabelEnable; }
            set
            {
                _inferenceLabelEnable = value;
                NotifyPropertyChanged("InferenceLabelEnable");
                if (_camera != null && NotShowingLogo())
                {
                    SetInferenceLabel(value, "");
                }
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// Routed through the rotation menu handlers so the checked item, _angle and the transform
        /// stay in step; a value outside the four cases changes nothing.
        /// </summary>
        public RotationAngle CurrentRotationAngle
        {
            get { return _angle; }
            set
            {
                switch (value)
                {
                    case RotationAngle._0:
                        m_dp_contextmenu_0_Click(this, null);
                        break;
                    case RotationAngle._90:
                        m_dp_contextmenu_90_Click(this, null);
                        break;
                    case RotationAngle._180:
                        m_dp_contextmenu_180_Click(this, null);
                        break;
                    case RotationAngle._270:
                        m_dp_contextmenu_270_Click(this, null);
                        break;
                }
            }
        }

        /// <summary>
        /// Routed through the color-processing menu handlers for the same reason; an unrecognized
        /// value falls back to nearest neighbour.
        /// </summary>
        public ColorProcessingAlgorithm CurrentColorProcessingMethod
        {
            get { return _currentColorProcessingMethod; }
            set
            {
                switch (value)
                {
                    case ColorProcessingAlgorithm.NO_COLOR_PROCESSING:
                        m_dp_contextmenu_None_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_NEIGHBOR:
                        m_dp_contextmenu_NearFast_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.NEAREST_NEIGHBOR_AVG:
                        m_dp_contextmenu_NearAvg_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.BILINEAR:
                        m_dp_contextmenu_Bilinear_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.EDGE_SENSING:
                        m_dp_contextmenu_EdgeSensing_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.HQ_LINEAR:
                        m_dp_contextmenu_HQLinear_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.IPP:
                        m_dp_contextmenu_IPP_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.DIRECTIONAL_FILTER:
                        m_dp_contextmenu_Directional_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.RIGOROUS:
                        m_dp_contextmenu_Rigorous_Click(this, null);
                        break;
                    case ColorProcessingAlgorithm.WEIGHTED_DIRECTIONAL_FILTER:
                        m_dp_contextmenu_WeightedDirectional_Click(this, null);
                        break;
                    default:
                        m_dp_contextmenu_NearFast_Click(this, null);
                        break;
                }
            }
        }

        #endregion

        public DXImageDrawingWindow()
        {
            // Must run before ApplySettings, which sizes LoupeRectangle, and before the crosshair
            // and label are added to imagegrid.
            InitializeComponent();
            this.DataContext = this;

            #region Initialzations traditionally in Constructor

            _rawImageReadyEvent = new AutoResetEvent(false);
            _imageReadyEvent = new AutoResetEvent(false);

            LoadLogo();
            // _settings has no initializer, so this runs exactly once; applying settings before
            // creating the crosshair and label lets both take the stored thickness, font and
            // colour.
            if (_settings == null) { _settings = PersistentSettings.Instance; ApplySettings(_settings); }

            // Pre-create crosshair object
            PreCreateCrossHair();
            PreCreateInferenceLabel();
            // The two save-mode items act as a pair reflecting the stored choice between raw and
            // as-displayed images.
            m_dp_contextmenu_save_raw.IsChecked = !_settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;
            m_dp_contextmenu_save_display.IsChecked = _settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;
            _saveImageDialog = new System.Windows.Forms.SaveFileDialog();
            // The order of these entries fixes the FilterIndex values 1 to 8 that SaveImageFile
            // switches on; reordering them changes which case runs, notably the PGM check on index
            // 3.
            _saveImageDialog.Filter = string.Format("Bitmap files (*.bmp)|*.bmp|" +
                "Portable Pixelmap (*.ppm)|*.ppm|" +
                "Portable Greymap (*.pgm)|*.pgm|" +
                "JPEG files (*.jpg , *.jpeg)|*.jpg;*.jpeg|" +
                "Tagged Image File Format (*.tiff)|*.tiff|" +
                "Portable Network Graphics (*.png)|*.png|" +
                "Raw format (*.raw)|*.raw|" +
                "All files (*.*)|*.*");

            m_displayArea.Source = _logo;
            m_errorText.DataContext = this;
            // Panning and zooming live on the scroll viewer: button down starts a drag, move pans,
            // button up ends it, the wheel zooms, and scroll changes re-anchor the view.
            scrollviewer.ScrollChanged += OnScrollViewerScrollChanged;
            scrollviewer.MouseLeftButtonUp += OnMouseLeftButtonUp;
            scrollviewer.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
            scrollviewer.PreviewMouseWheel += OnPreviewMouseWheel;
            scrollviewer.SizeChanged += scrollViewer_SizeChanged;
            scrollviewer.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            scrollviewer.MouseMove += OnMouseMove;
            m_dp_contextmenu_save.IsEnabled = true;
            m_dp_contextmenu_crosshair.IsEnabled = true;
            m_dp_contextmenu_heatmap_config.IsEnabled = false;
            m_dp_contextmenu_draw.IsEnabled = true;
            // The Checked handler is detached while the initial check is set so that it doesn't
            // run for this startup state.
            m_dp_contextmenu_draw.Checked -= m_dp_contextmenu_draw_Checked;
            m_dp_contextmenu_draw.IsChecked = true;
            m_dp_contextmenu_draw.Checked += m_dp_contextmenu_draw_Checked;
            m_dp_contextmenu_stretch.IsEnabled = true;
            m_dp_contextmenu_rotation.IsEnabled = true;
            viewbox.SizeChanged += viewbox_SizeChanged;
            viewbox.MouseMove += viewbox_MouseMove;
            viewbox.MouseEnter += viewbox_MouseEnter;
            viewbox.MouseLeave += viewbox_MouseLeave;
            LoupeRectangle.Visibility = Visibility.Hidden;
            rotateTransform.Angle = 0;
            // Nearest-neighbour, aliased rendering keeps single image pixels sharp when zoomed in;
            // UpdateBitMapScalingMode may later switch the image itself to HighQuality.
            RenderOptions.SetBitmapScalingMode(m_displayArea, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetBitmapScalingMode(viewbox, BitmapScalingMode.LowQuality);
            RenderOptions.SetBitmapScalingMode(imagegrid, BitmapScalingMode.LowQuality);
            RenderOptions.SetEdgeMode(m_displayArea, EdgeMode.Aliased);


            RenderOptions.SetEdgeMode(viewbox, EdgeMode.Aliased);
            RenderOptions.SetEdgeMode(imagegrid, EdgeMode.Aliased);
            VisualBitmapScalingMode = BitmapScalingMode.LowQuality;
            // Saving stays disabled until Start, Snap or a held Stop enables it.
            m_dp_contextmenu_save.IsEnabled = false;
            _limitDisplayedFPS = false;
            _pixelValueMutex = new Mutex();
            _currentConvertedImageMutex = new Mutex();
            _currentRawImageMutex = new Mutex();

            // Bitmaps are allocated lazily on the first frame; starting the indices at 0 and 1
            // keeps them pointing at different bitmaps as they flip.
            _renderedBitmapBackBuffer = IntPtr.Zero;
            _renderedBitmap = null;
            _renderedBitmapIndex = 0;
            _nextRenderedBitmapIndex = 1;

            #endregion
        }

        /// <summary>
        /// Releases the latest raw and converted images if the control is collected while still
        /// holding them.
        /// </summary>
        ~DXImageDrawingWindow()
        {
            if (_currentConvertedImage != null) { _currentConvertedImage.Dispose(); }
            if (_currentRawImage != null) { _currentRawImage.Dispose(); }
            _renderedBitmapBackBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Releases the convert worker for one raw frame; the capture thread is handed this control
        /// when it is created.
        /// </summary>
        public void SetRawImageReadyEvent() { _rawImageReadyEvent.Set(); }

        /// <summary>
        /// Releases the drawing worker for one converted frame; StopCapture also calls it so a
        /// blocked drawing worker can exit.
        /// </summary>
        internal void SetImageReadyEvent() { _imageReadyEvent.Set(); }

        /// <summary>
        /// Must run on the UI thread, because a WriteableBitmap belongs to the dispatcher that
        /// created it; callers marshal through Dispatcher.Invoke. Both bitmaps are recreated at 96
        /// DPI and _lastImageSize is updated; on failure the error is logged and the previous pair
        /// and size stay in place.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        void InitializeRenderBitmap(int width, int height, int stride, System.Windows.Media.PixelFormat pixelFormat){
            try{
                // Create the rendering bitmaps
                _renderedBitmap = new WriteableBitmap[2] { new WriteableBitmap(width, height, 96, 96, pixelFormat, null), new WriteableBitmap(width, height, 96, 96, pixelFormat, null) };
                _lastImageSize = new System.Windows.Size(width, height);
                System.GC.Collect(); // Hard-force GC
            } catch (Exception e) {
                log.Error(string.Format("{0}Problem initializing Render Bitmap.", _serialNumber), e);
            }
        }


        /// <summary>
        /// Convert stage of the live pipeline: waits for a raw frame, sizes it for the polarization
        /// method, converts it into the next render bitmap's back buffer, stores raw and converted
        /// images under their mutexes, flips the bitmap indices and wakes the drawing worker. It
        /// runs on a BackgroundWorker thread, so every touch of a WriteableBitmap is marshalled to
        /// the dispatcher.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void ConvertWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // A signal left from the previous run would wake this loop before the capture thread exists.
            _rawImageReadyEvent.Reset();
            // Both exits are needed: StopCapture clears _keepAlive and also cancels the worker.
            while (_keepAlive && !((BackgroundWorker)sender).CancellationPending)
            {
                // Blocks until a raw frame is announced; after StopCapture the extra set releases
                // this wait and the loop condition then ends the worker.
                _rawImageReadyEvent.WaitOne();
                var newImage = default(IManagedImage);

                try
                {
                    // A null frame is skipped without waking the drawing worker.
                    newImage = _cameraThread.GetRawImage(true);
                    if (newImage == null)
                    {
                        continue;
                    }

                    #region Polarization Conversion
                    // Acquire polarized image from raw image
                    try
                    {
                        // Output size per method: quarter-resolution methods halve both sides,
                        // e.g. 2448×2048 gives 1224×1024; Stokes views place three half-width
                        // tiles side by side, giving 3672×1024; every other method keeps the full
                        // size.
                        switch (PolarHandle.PolarizationMethod)
                        {
                            case PolarizationMethod.POLAR_DOLP:
                            case PolarizationMethod.POLAR_AOP:
                            case PolarizationMethod.POLAR_GLARE_REDUCTION:
                                _imageWidth = newImage.Width / 2;
                                _imageHeight = newImage.Height / 2;
                                break;
                            case PolarizationMethod.POLAR_STOKES_GRAYSCALE:
                            case PolarizationMethod.POLAR_STOKES_HEATMAP:
                                _imageWidth = newImage.Width / 2 * 3;
                                _imageHeight = newImage.Height / 2;
                                break;
                            case PolarizationMethod.POLAR_OFF:
                            default:
                                _imageWidth = newImage.Width;
                                _imageHeight = newImage.Height;
                                break;
                        }
                    }
                    catch (Exception error)
                    {
                        log.Warn("There was a problem accessing the raw image:", error);
                        continue;
                    }

                    // A zero-sized result skips the frame, so zero-sized render bitmaps are never
                    // created.
                    if (_imageHeight == 0 || _imageWidth == 0)
                    {
                        continue;
                    }
                    #endregion
                    #region Offload to writing thread
                    // Always use 32bit because 24bit is buggy 
                    _pixelFormatToUse = System.Windows.Media.PixelFormats.Bgr32;
                    // Four bytes per Bgr32 pixel, e.g. width 1224 gives a stride of 4896 bytes.
                    _imageStride = _imageWidth * 4;

                    // With _lastImageSize starting at 0×0 the first frame always lands here, so
                    // _renderedBitmap is allocated before it is indexed below; any later size
                    // change reallocates both bitmaps and flags a refit for the drawing worker.
                    if (((uint)_lastImageSize.Height != _imageHeight) || ((uint)_lastImageSize.Width != _imageWidth))
                    {
                        _imageSizeChanged = true;
                        if (Dispatcher.CheckAccess()){ 
                            InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_imageStride, _pixelFormatToUse);
                        } else {
                            this.Dispatcher.Invoke(() => InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_imageStride, _pixelFormatToUse));
                        }
                    }

                    var convertedImage = default(IManagedImage);


                    // The bitmap not currently on screen receives this frame, so the conversion
                    // never writes into the visible buffer.
                    WriteableBitmap nextRenderBitmap = _renderedBitmap[_nextRenderedBitmapIndex];


                    // Lock must run on the bitmap's dispatcher; it also hands out the back-buffer
                    // pointer, which stays valid and reserved for writing until the matching
                    // Unlock below.
                    if (Dispatcher.CheckAccess())
                    {  
                        // We're on the UI thread, no marshaling required
                        nextRenderBitmap.Lock();
                        _renderedBitmapBackBuffer = nextRenderBitmap.BackBuffer;
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Render,new Action( () => {                        
                            nextRenderBitmap.Lock();
                            _renderedBitmapBackBuffer = nextRenderBitmap.BackBuffer;
                        }));
                    }
                    // The converted image wraps the locked back buffer, so Convert writes pixels
                    // straight into the bitmap with no extra copy; its size matches the bitmap
                    // because of the size check above.
                    try
                    {
                        // Convert directly into the back buffer of the next render bitmap
                        convertedImage = new ManagedImage(_imageWidth, _imageHeight, newImage.OffsetX, newImage.OffsetY, PixelFormatEnums.BGRa8, (void*)_renderedBitmapBackBuffer);
                        // Polarization-capable formats go through the polarization helper first,
                        // which applies the selected method and produces the reduced or tiled
                        // layout sized above.
                        switch (PolarHandle.PolarizationSupport)
                        {
                            case PolarizationSupport.POLARSUPPORT_MONO:
                            case PolarizationSupport.POLARSUPPORT_COLOR: 
                                // Polarization makes its own image format, so it is converted into the BGRa8 back buffer.
                                using (var polarImage = new ManagedImage())
                                {
                                    PolarHandle.GetPolarizationImage(newImage, polarImage);
                                    polarImage.Convert(convertedImage, PixelFormatEnums.BGRa8);
                                }
                                break;
                            default:
                                newImage.Convert(convertedImage, PixelFormatEnums.BGRa8);
                                break;
                        }
                        // A successful conversion clears any error overlay left by a previous
                        // failure.
                        SetErrorTextMessage(string.Empty);
                    }
                    catch (SpinnakerException se)
                    {
                        // A failed conversion is logged and shown only while running; either way
                        // the frame still goes through the hand-off below.
                        if (_keepAlive)
                        {
                            UInt64 pixelFormat = 0;
                            string defaultName = "";
                            bool enumRetrievalSuccessful = false;

                            // Get pixelformat name from display name
                            try
                            {
                                pixelFormat = newImage.TLPixelFormat;
                                // Looks up a readable name for the frame's pixel format by
                                // matching its value against the camera's PixelFormat entries.
                                foreach (var pixelFormatEntry in _camera.PixelFormat.Entries)
                                {
                                    if (pixelFormatEntry.Value == (long)pixelFormat)
                                    {
                                        defaultName = pixelFormatEntry.DisplayName;
                                        enumRetrievalSuccessful = true;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                // Ignore any exceptions, just use default name
                            }

                            log.Warn(string.Format("{0}Convert() call failed.", _serialNumber), se);
                            // Falls back to the raw format value in hexadecimal when no entry
                            // matches, e.g. a value of 42 prints as 2A.
                            SetErrorTextMessage(string.Format("Pixel format {1} cannot be displayed due to following error:\n{0}", se.Message, enumRetrievalSuccessful ? defaultName : pixelFormat.ToString("X")));
                        }
                    }

                    finally
                    {
                        // Always unlocks, even after a failed conversion, so the bitmap can be
                        // rendered and locked again.
                        if (Dispatcher.CheckAccess())
                        {  // We're on the UI thread, no marshaling required
                            nextRenderBitmap.Unlock();
                        }
                        else
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Render,new Action( () => {                        
                            nextRenderBitmap.Unlock();}));
                        }

                    }

                    // Counts every frame that reached conversion, including failed ones.
                    _processedFrameRate.UpdateFrameRate();

                    // Take ownership of the raw image
                    try
                    {
                        // The raw frame becomes the control's stored copy; if capture stopped
                        // meanwhile it is disposed instead and the worker ends without storing the
                        // converted image.
                        _currentRawImageMutex.WaitOne();
                        if (!_keepAlive)
                        {
                            newImage.Dispose();
                            return;
                        }

                        // Dispose previous image first
                        if (_currentRawImage != null)
                        {
                            _currentRawImage.Dispose();
                            _currentRawImage = null;
                        }

                        _currentRawImage = newImage;
                    }
                    finally { _currentRawImageMutex.ReleaseMutex(); }

                    try
                    {
                        _currentConvertedImageMutex.WaitOne();
                        // The previous converted image wraps the other bitmap's buffer; replacing
                        // it here leaves _currentConvertedImage referring to the bitmap about to
                        // be shown.
                        if (_currentConvertedImage != null)
                        {
                            _currentConvertedImage.Dispose();
                            _currentConvertedImage = null;
                        }
                        _currentConvertedImage = convertedImage;
                    }
                    finally { _currentConvertedImageMutex.ReleaseMutex(); }

                    // Flips which bitmap is shown and which is written next, e.g. shown 0 and next
                    // 1 become shown 1 and next 0, so the bitmap just filled is what the drawing
                    // worker displays.
                    _renderedBitmapIndex = (_renderedBitmapIndex + 1) % 2;
                    _nextRenderedBitmapIndex = (_nextRenderedBitmapIndex + 1) % 2;


                    // The histogram receives both the raw frame and the converted bitmap.
                    if (HistogramInSession)
                    {
                        HistogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                    }
                    #endregion
                }
                catch (Exception convertEx)
                {
                    // An unexpected error while running ends the worker; once stopped, the loop
                    // condition ends it quietly.
                    if (_keepAlive)
                    {
                        log.Error(string.Format("Error in convert worker: {0}", convertEx));
                        return;
                    }
                    continue;
                }

                // Only frames that reached this point wake the drawing worker.
                SetImageReadyEvent();
            }
        }

        /// <summary>
        /// Drawing stage of the live pipeline: optionally throttles to the desired FPS, waits for a
        /// converted frame, samples the pixel under the cursor and then, on the UI thread, shows
        /// the current bitmap and marks it dirty so WPF presents the pixels the convert worker
        /// wrote. It never copies pixel data itself; the convert worker has already written them
        /// into the bitmap's back buffer.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void DrawingWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Fresh counters for this session: the counter drives the first-frame zoom, and the
            // reset discards any stale signal before the first wait.
            _imageCounter = 0;
            _snappedLastImage = false;
            _imageReadyEvent.Reset();
            // Baseline for the throttle, in the frame-rate calculator's milliseconds.
            double lastDrawTime = _displayedFrameRate.GetElapsedTimeInMilliseconds();
            while (_keepAlive && !((BackgroundWorker)sender).CancellationPending)
            {
                // Control drawing FPS while not having impact on underlying buffer FPS
                if (_limitDisplayedFPS)
                {
                    // Has enough milliseconds elapsed for throttling the update?
                    if (_displayedFrameRate.GetElapsedTimeInMilliseconds() - lastDrawTime < _desiredFPSInterval)
                    {
                        // Delay shorter than elapsed time, delay w.r.t. ms to match framerate.
                        double delayTime = _desiredFPSInterval + lastDrawTime - _displayedFrameRate.GetElapsedTimeInMilliseconds();
                        // Sleeps only the remainder of the period, e.g. with a 50 ms interval and
                        // 30 ms since the last draw it sleeps 20 ms before waiting for the next
                        // frame.
                        System.Threading.Thread.Sleep((int)delayTime);
                    }
                    // Frames converted while this worker slept don't queue up: the auto-reset
                    // event holds one signal, so missed frames are simply not drawn.
                    _imageReadyEvent.WaitOne();   // Keeps the worker from flooding              
                    lastDrawTime = _displayedFrameRate.GetElapsedTimeInMilliseconds();
                }
                else
                {
                    _imageReadyEvent.WaitOne();   // Keeps the worker from flooding    
                }

                // Calculate frame rate after throttling
                if (_displayedFrameRate != null)
                {
                    // Counts frames shown, after throttling.
                    _displayedFrameRate.UpdateFrameRate();
                }

                if (_enableDrawingImage)
                {
                    // Update pixel info
                    try
                    {
                        // Cursor position is read once so the range check and offset below use the
                        // same value.
                        var cursorPosition = CursorPosition;
                        ColorProcessingAlgorithm defaultColorProcessing = ManagedImage.GetDefaultColorProcessing();

                        // The RGB readout is taken from the converted image only when color
                        // processing is on; UpdateBasicInfo reads raw values itself when it is
                        // off.
                        if (defaultColorProcessing != ColorProcessingAlgorithm.NO_COLOR_PROCESSING)
                        {
                            // Bounds are strict, so row 0 and column 0 report N/A as well as
                            // positions outside the image.
                            if (cursorPosition.Y > 0 && cursorPosition.Y < _currentConvertedImage.Height && cursorPosition.X > 0 && cursorPosition.X < _currentConvertedImage.Width)
                            {
                                // Byte offset = row × stride + column × bytes per pixel, e.g. (10,
                                // 2) in a BGRa8 image with stride 4896 gives 2 × 4896 + 10 × 4 =
                                // 9832.
                                int pixelPos = (int)Math.Floor(cursorPosition.Y) * (int)_currentConvertedImage.Stride + (int)Math.Floor(cursorPosition.X) * ((int)_currentConvertedImage.BitsPerPixel / 8);

                                var pR = _currentConvertedImage.NativeData[pixelPos + 2];
                                var pG = _currentConvertedImage.NativeData[pixelPos + 1];
                                var pB = _currentConvertedImage.NativeData[pixelPos + 0];
                                // Bytes are in B, G, R order, so R is at +2 and B at +0; each
                                // value is zero-padded to three digits, e.g. 7 becomes 007.
                                ConvertedImagePixelValue = string.Format("(RGB: {0,2:000},{1,2:000},{2,2:000})", pR, pG, pB);

                            }
                            else
                            {
                                ConvertedImagePixelValue = "(RGB: N/A, N/A, N/A)";
                            }

                        }
                    }
                    catch (Exception pixelEx)
                    {
                        if (_keepAlive)
                        {
                            log.Error($"Error in drawing worker: {pixelEx}");
                        }
                        // Any error while sampling is logged and the whole pass skips drawing this
                        // frame.
                        continue;
                    }

                    // Actual image drawings
                    var currentRenderBitmap = _renderedBitmap[_renderedBitmapIndex];
                    // The source only changes when the bitmap index flips; assigning it only on a
                    // change avoids resetting the image every frame.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                    {


                        if (!_keepAlive)
                        {   // Workaround for crash caused by abrupt closing of window. 
                            return;
                        }

                        try
                        {
                            if (m_displayArea.Source != currentRenderBitmap) { m_displayArea.Source = currentRenderBitmap; }
                        }
                        catch (Exception ex) { log.Warn(string.Format("{0}DrawingControl worker error.", _serialNumber), ex); }

                    }));


                    // Marking the whole bitmap dirty under Lock/Unlock makes WPF present the back
                    // buffer that the convert worker filled directly.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                    {
                        try
                        {
                            try
                            {
                                currentRenderBitmap.Lock();
                                currentRenderBitmap.AddDirtyRect(
                                    new Int32Rect(
                                        0,
                                        0,
                                        currentRenderBitmap.PixelWidth,
                                        currentRenderBitmap.PixelHeight));
                            }
                            finally { 
                                currentRenderBitmap.Unlock(); 
                            }

                            // The fit is recomputed on the first frame and after a size change,
                            // only when stretch-to-fit is on.
                            if (_imageSizeChanged || _imageCounter == 0)
                            {
                                if (_stretchToFitEnabled)
                                {
                                    StretchToFit();
                                }
                            }

                            // Without stretch-to-fit the first frame starts at 100 %.
                            if (_imageCounter == 0 && !_stretchToFitEnabled)
                            {
                                ZoomTo100();
                            }
                            _imageSizeChanged = false;
                        }
                        catch (Exception ex) { if (_keepAlive) { log.Warn(string.Format("{0}DrawingControl worker thread error.", _serialNumber), ex); } }
                             

                        // Counts frames drawn in this session; StopCapture checks it for zero.
                        _imageCounter++;

                        // Always update frame information(not in UI thread)
                        OnUpdateImageInformation(updateTimestamp: true);
                    }));

                }
                else
                {
                    // Still updating after disable drawing
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                    {
                        try
                        {
                            // When drawing is disabled the logo is shown once and fitted, while
                            // statistics keep updating every frame.
                            if (!_enableDrawingImage && m_displayArea.Source != _logo)
                            {
                                m_displayArea.Source = _logo;
                                StretchToFit();
                            }

                            // Always update frame information(not in UI thread)
                            OnUpdateImageInformation(updateTimestamp: true);
                        }
                        catch (Exception ex) { log.Warn(ex); }
                    }));

                }
            }
        }

        /// <summary>
        /// ProcessRenderMode is process-wide in WPF, so this switches hardware acceleration for
        /// every window in the application, not just this control.
        /// </summary>
        public void SetRenderingMethod(bool status)
        {
            if (status)
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default; // Enables hardware acceleration
            }
            else
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; // Disables hardware acceleration
            }
        }

        /// <summary>
        /// Sets the cursor tracking to enabled or disabled.
        /// </summary>
        /// <param name="enable">True if cursor tracking should be enabled, false otherwise.</param>
        public void SetCursorTracking(bool enable)
        {
            _trackPixel = enable;
        }

        /// <summary>
        /// True between StartCapture and StopCapture; Snap refuses to run while it is set.
        /// </summary>
        public bool IsStarted
        {
            get { return _isStarted; }
        }

        #region Limit Framerate Control
        /// <summary>
        /// Read by the drawing loop on every pass, so changes take effect on the next frame.
        /// </summary>
        public bool LimitDisplayedFPS { get { return _limitDisplayedFPS; } set { _limitDisplayedFPS = value; } }

        /// <summary>
        /// Milliseconds between drawn frames when throttling is on.
        /// </summary>
        public float DesiredFPSInterval { get { return _desiredFPSInterval; } set { _desiredFPSInterval = value; } }
        #endregion

        #region STARTER

        /// <summary>
        /// Starts live capture if it isn't already running, then applies the current zoom and
        /// enables the image menu items.
        /// </summary>
        public void Start()
        {
            Notice(log, string.Format("{0}Begin Acquisition.", _serialNumber));
            try
            {
                // Calling Start while already started only reapplies zoom and menu state.
                if (!_isStarted)
                {
                    StartCapture();
                }
            }
            catch (Exception e)
            {
                // On failure the image menu items are disabled and the error is rethrown to the
                // caller.
                m_dp_contextmenu_save.IsEnabled = false;
                m_dp_contextmenu_crosshair.IsEnabled = false;
                m_dp_contextmenu_draw.IsEnabled = false;
                m_dp_contextmenu_stretch.IsEnabled = false;
                m_dp_contextmenu_rotation.IsEnabled = false;
                log.Error(string.Format("{0}Error starting device acquisition.", _serialNumber), e);
                throw e;
            }

            // The transform takes the stored zoom, so a restart keeps the previous magnification.
            scaleTransform.ScaleX = ZoomLevel;
            scaleTransform.ScaleY = ZoomLevel;
            m_dp_contextmenu_save.IsEnabled = true;
            m_dp_contextmenu_crosshair.IsEnabled = true;
            m_dp_contextmenu_draw.IsEnabled = true;
            m_dp_contextmenu_stretch.IsEnabled = true;
            m_dp_contextmenu_rotation.IsEnabled = true;
        }

        #endregion

        #region SNAPPER

        /// <summary>
        /// Starts a single-frame capture on a background worker; returns false without doing
        /// anything while live capture runs or a snap is still busy.
        /// </summary>
        public bool Snap()
        {
            // Initialize snap operation worker
            if (_snapOperationWorker == null)
            {
                // Created once with progress and cancellation support; progress is how the snapped
                // frame reaches the UI thread.
                _snapOperationWorker = new System.ComponentModel.BackgroundWorker();
                _snapOperationWorker.WorkerSupportsCancellation = true;
                _snapOperationWorker.DoWork += SnapOperationWorker_DoWork;
                _snapOperationWorker.ProgressChanged += SnapOperationWorker_ProgressChanged;
                _snapOperationWorker.RunWorkerCompleted += SnapOperationWorker_RunWorkerCompleted;
                _snapOperationWorker.WorkerReportsProgress = true;
                _snapOperationWorker.WorkerSupportsCancellation = true;
            }

            // If not capturing stuff, we can safely snap the picture.
            if ((!_isStarted) && (!_snapOperationWorker.IsBusy))
            {
                // The image menu items are enabled before the snap because a snapped frame will be
                // shown.
                m_dp_contextmenu_save.IsEnabled = true;
                m_dp_contextmenu_crosshair.IsEnabled = true;
                m_dp_contextmenu_draw.IsEnabled = true;
                m_dp_contextmenu_stretch.IsEnabled = true;
                m_dp_contextmenu_rotation.IsEnabled = true;

                // Returns at once; the frame arrives through SnapOperationWorker_ProgressChanged
                // and completion through SnapOperationWorker_RunWorkerCompleted.
                _snapOperationWorker.RunWorkerAsync();
            }
            else
            {
                // Snap is refused while capturing or while a previous snap is still in progress.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after every snap, finished, cancelled or failed: ends acquisition if the worker
        /// stopped while acquiring, reports errors in a message box, fits the view, and always
        /// restores the saved acquisition mode.
        /// </summary>
        private void SnapOperationWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Marks that a snapped frame exists, so the hold handler doesn't swap it for the
                // logo.
                _snappedLastImage = true;
                // Still true only if the worker returned before its own EndAcquisition, e.g. when
                // cancelled right after grabbing.
                if (_capturingImage)
                {
                    try
                    {
                        // End snap operation before performing post snap operations.
                        _camera.EndAcquisition();
                    }
                    catch (Exception stopException)
                    {
                        log.Error(string.Format("{0}There was a problem stopping acquisition.", _serialNumber), stopException);
                    }
                }

                // All errors are thrown from DoWork event and captured here.
                if (e.Error != null)
                {
                    // Rethrown so the catch below logs it and shows it to the user.
                    throw e.Error;
                }

                // Fit into window for maximal display:
                if (_stretchToFitEnabled)
                {
                    // The fit uses the size of the freshly snapped image; otherwise the stored
                    // zoom is reapplied.
                    StretchToFit();
                }
                else
                {
                    scaleTransform.ScaleX = ZoomLevel;
                    scaleTransform.ScaleY = ZoomLevel;
                }
                OnUpdateImageInformation(updateTimestamp: true);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("{0}Snap operation error.", _serialNumber), ex);
                MessageBox.Show(ex.Message, "Snap Operation Incomplete", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // The host is notified before the acquisition mode is restored.
                if (OnSnapOperationFinished != null) { OnSnapOperationFinished(); }

                // Restores the mode saved in SnapOperationWorker_DoWork, only if the node can
                // still be read and written.
                if (_camera.AcquisitionMode != null && _camera.AcquisitionMode.IsWritable && _camera.AcquisitionMode.IsReadable)
                {
                    _camera.AcquisitionMode.Value = _tempAcquisitionNodeValue;
                }
                Notice(log, string.Format("{0}Snap operation finished. Set acquisition mode back to {1}.", _serialNumber, _tempAcquisitionNodeValue != null ? _tempAcquisitionNodeValue.String : null));
            }
        }

        /// <summary>
        /// Runs on the thread that started the worker, which lets it update WPF objects when Snap
        /// was called from the UI thread; it copies the snapped frame into the displayed bitmap and
        /// refreshes overlays, histogram and recording.
        /// </summary>
        private unsafe void SnapOperationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            try
            {
                if (_enableDrawingImage)
                {
                    // The snap path copies pixels explicitly, because the snapped converted image
                    // has its own buffer rather than wrapping the bitmap's.
                    var bitmap = _renderedBitmap[_renderedBitmapIndex];
                    m_displayArea.Source = bitmap;
                    rotateTransform.Angle = _rotationAngle;

                    // Update raw image information, should be done on UI thread
                    var convertedImage = e.UserState as ManagedImage;

                    // Actually more precise to remove entire rows.
                    var relevantByteCount = convertedImage.Stride * convertedImage.Height;
                    // Copies the whole converted image: byte count = stride × height, e.g. 4896 ×
                    // 1024 = 5,013,504 bytes for a 1224×1024 BGRa8 frame.
                    bitmap.WritePixels(new Int32Rect(0, 0, (int)_imageWidth, (int)_imageHeight), (IntPtr)convertedImage.NativeData, (int)relevantByteCount, (int)convertedImage.Stride);

                    // Fit into window for maximal display:
                    if (_stretchToFitEnabled)
                    {
                        StretchToFit();
                    }
                    _imageSizeChanged = false;
                    OnUpdateImageInformation(updateTimestamp: true);
                    // Applies any crosshair choice made while no image was shown.
                    SetDrawCrosshair(CrosshairDraw);

                    if (_histogramWindow != null && _histogramWindow.IsVisible && _currentRawImage != null && _currentConvertedImage.bitmap != null)
                    {
                        _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                    }
                }

                // It is possible to update histogram whether drawing is enabled or not
                if (_histogramWindow != null && _histogramWindow.IsVisible && _currentRawImage != null && _currentConvertedImage.bitmap != null)
                {
                    _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                }

                // It is possible to record whether drawing is enabled or not
                if (RecordingInProgress)
                {
                    // Snapped frames are appended while recording, whether or not drawing is
                    // enabled.
                    RecorderControl.AppendImage(_currentConvertedImage);
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("{0}Snap operation error.", _serialNumber), ex);
            }
        }

        /// <summary>
        /// Single-frame capture on the worker thread: switches the camera to a single-frame mode,
        /// begins acquisition on the UI thread, grabs one image, deep-copies it, ends acquisition,
        /// converts it to BGRa8, prepares the render bitmaps and reports the result through
        /// progress. Each cancellation check returns early, leaving RunWorkerCompleted to end
        /// acquisition if needed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void SnapOperationWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Snap operation, synchronous with UI thread so no reporting is really needed.
            var worker = sender as System.ComponentModel.BackgroundWorker; // Delegate to background worker, can block...

            // Set to SingleFrame mode for snap operation
            try
            {
                // The current mode is saved before being replaced, so RunWorkerCompleted can
                // restore it.
                if (_camera.AcquisitionMode != null && _camera.AcquisitionMode.IsWritable && _camera.AcquisitionMode.IsReadable)
                {
                    _tempAcquisitionNodeValue = _camera.AcquisitionMode.Value;
                    foreach (var node in _camera.AcquisitionMode.Entries)
                    {
                        // Picks the first acquisition-mode entry whose symbolic name contains
                        // "single" in any case; if none does, the mode stays as it was.
                        if (node.Symbolic.ToLower().Contains("single"))
                        {
                            _camera.AcquisitionMode.Value = (EnumValue)node.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                log.Error(string.Format("{0}Snap Operation: Problem setting AcquisitionMode to SingleFrame.", _serialNumber), ee);
            }

            // Logs the mode actually in effect after the attempt, which may still be the original
            // one.
            Notice(log, string.Format("{0}Snap operation started. Set acquisition mode to {1}.", _serialNumber, _camera.AcquisitionMode != null ? _camera.AcquisitionMode.Value.String : null));
            // Check if requested to cancel before committing operations:
            if (worker.CancellationPending)
            { return; }

            // Commit snap operations on UI thread - we should be able to display this no problem.
            Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate
            {
                // Started synchronously on the UI thread; the flag lets the completion handler end
                // acquisition if this worker stops early.
                _camera.BeginAcquisition();
                _capturingImage = true;
            });

            // Blocks this worker thread, not the UI, until the camera delivers the frame.
            var rawImage = _camera.GetNextImage();
            // Check if requested to cancel before committing operations:
            if (worker.CancellationPending)
            { return; }

            // Deep copy raw image
            try
            {
                // The grabbed frame is deep-copied under the raw-image mutex, replacing any
                // earlier stored frame; the camera's own image is released right after.
                _currentRawImageMutex.WaitOne();
                // Cleanup last copy
                if (_currentRawImage != null)
                {
                    _currentRawImage.Dispose();
                    _currentRawImage = null;
                }
                // Create a deep copy
                _currentRawImage = new ManagedImage();
                _currentRawImage.DeepCopy(rawImage);
            }
            finally { _currentRawImageMutex.ReleaseMutex(); }

            // Release raw image immediately.
            rawImage.Release();

            // Check if requested to cancel before committing operations:
            if (worker.CancellationPending)
            { return; }

            try
            {
                // Acquisition ends as soon as the frame is copied; conversion below needs only the
                // copy.
                _camera.EndAcquisition();
            }
            catch (Exception stopException)
            {
                log.Error(string.Format("{0}There was a problem stopping acquisition.", _serialNumber), stopException);
            }

            _capturingImage = false;

            try
            {
                // Same size rules as the convert worker: halved for the quarter-resolution
                // methods, three half-width tiles for the Stokes views, full size otherwise.
                switch (PolarHandle.PolarizationMethod)
                {
                    case PolarizationMethod.POLAR_DOLP:
                    case PolarizationMethod.POLAR_AOP:
                    case PolarizationMethod.POLAR_GLARE_REDUCTION:
                        _imageWidth = _currentRawImage.Width / 2;
                        _imageHeight = _currentRawImage.Height / 2;
                        break;
                    case PolarizationMethod.POLAR_STOKES_GRAYSCALE:
                    case PolarizationMethod.POLAR_STOKES_HEATMAP:
                        _imageWidth = _currentRawImage.Width / 2 * 3;
                        _imageHeight = _currentRawImage.Height / 2;
                        break;
                    case PolarizationMethod.POLAR_OFF:
                    default:
                        _imageWidth = _currentRawImage.Width;
                        _imageHeight = _currentRawImage.Height;
                        break;
                }
            }
            catch (Exception exFetchWidthHeightFromRawImage)
            {
                log.Warn("There was a problem accessing the raw image:", exFetchWidthHeightFromRawImage);
            }

            // Convert to a displayable pixel format (This is done on the same thread so it can block)
            try
            {
                // Unlike live capture, the snapped converted image is given no external buffer and
                // stays independent of the render bitmaps.
                _currentConvertedImage = new ManagedImage(_imageWidth, _imageHeight, _currentRawImage.OffsetX, _currentRawImage.OffsetY, PixelFormatEnums.BGRa8, (void*)null);
                switch (PolarHandle.PolarizationSupport)
                {
                    case PolarizationSupport.POLARSUPPORT_MONO:
                    case PolarizationSupport.POLARSUPPORT_COLOR:
                        using (var polarImage = new ManagedImage())
                        {
                            PolarHandle.GetPolarizationImage(_currentRawImage, polarImage);
                            polarImage.Convert(_currentConvertedImage, PixelFormatEnums.BGRa8);
                        }
                        break;
                    default:
                        _currentRawImage.Convert(_currentConvertedImage, PixelFormatEnums.BGRa8);
                        break;
                }
                SetErrorTextMessage(string.Empty);
            }
            catch (SpinnakerException se)
            {
                UInt64 pixelFormat = 0;
                string defaultName = "";
                bool enumRetrievalSuccessful = false;

                // Get pixelformat name from display name
                try
                {
                    pixelFormat = _currentRawImage.TLPixelFormat;
                    foreach (var pixelFormatEntry in _camera.PixelFormat.Entries)
                    {
                        if (pixelFormatEntry.Value == (long)pixelFormat)
                        {
                            defaultName = pixelFormatEntry.DisplayName;
                            enumRetrievalSuccessful = true;
                            break;
                        }
                    }
                }
                catch
                {
                    // Ignore any exceptions, just use default name
                }
                log.Warn(string.Format("{0}Convert() call failed.", _serialNumber), se);
                SetErrorTextMessage(string.Format("Pixel format {1} cannot be displayed due to following error:\n{0}", se.Message, enumRetrievalSuccessful ? defaultName : pixelFormat.ToString("X")));
            }

            // A capture thread is created only to carry the snapped frame's chunk data and image
            // info, which OnUpdateImageInformation reads.
            if (_cameraThread == null)
            {
                _cameraThread = new WPFCameraCaptureThread(_camera, this);
            }

            #region Bind Additional Diagnostic Data
            // Chunk data feeds the inference label through OnUpdateImageInformation.
            _cameraThread.RawImageChunkData = _currentRawImage.ChunkData;

            // Size is taken from the converted image, which is what the bitmaps must match.
            _imageWidth = _currentConvertedImage.Width;
            _imageHeight = _currentConvertedImage.Height;

            // Snapshot of the raw frame's properties for the statistics panel.
            var info = new ImageInfo
            {
                Width = _imageWidth,
                Height = _imageHeight,
                PixelFormat = _currentRawImage.PixelFormatName,
                BPP = _currentRawImage.BitsPerPixel,
                FrameId = _currentRawImage.FrameID,
                Timestamp = _currentRawImage.TimeStamp
            };
            _cameraThread.RawImageInfo = info;
            #endregion

            // Check if requested to cancel before committing operations:
            if (worker.CancellationPending)
            { return; }

            // Select the rendering pixel format matching the converted image
            switch (_currentConvertedImage.PixelFormat)
            {
                // Maps the converted format to a WPF format; BGRa8 gives Bgr32, and anything
                // unlisted gets PixelFormats.Default.
                case PixelFormatEnums.BGR8:
                    _pixelFormatToUse = System.Windows.Media.PixelFormats.Bgr24;
                    break;
                case PixelFormatEnums.BGRa8:
                    _pixelFormatToUse = System.Windows.Media.PixelFormats.Bgr32;
                    break;
                case PixelFormatEnums.Mono8:
                case PixelFormatEnums.Raw8:
                    _pixelFormatToUse = System.Windows.Media.PixelFormats.Gray8;
                    break;
                default:
                    _pixelFormatToUse = System.Windows.Media.PixelFormats.Default;
                    break;
            }

            // First snap with no bitmaps yet allocates them on the UI thread.
            if (_renderedBitmap == null)
            {
                if (Dispatcher.CheckAccess())
                {
                    InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse);
                }
                else
                {
                    this.Dispatcher.Invoke(() => InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse));
                }
            }

            // A size different from the existing bitmaps reallocates them and flags a refit.
            if (_lastImageSize.Height != _imageHeight || _lastImageSize.Width != _imageWidth)
            {
                _imageSizeChanged = true;
                if (Dispatcher.CheckAccess())
                {
                    InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse);
                }
                else
                {
                    this.Dispatcher.Invoke(() => InitializeRenderBitmap((int)_imageWidth, (int)_imageHeight, (int)_currentConvertedImage.Stride, _pixelFormatToUse));
                }
            }

            // Hands the converted image to SnapOperationWorker_ProgressChanged for display.
            worker.ReportProgress(0, _currentConvertedImage);
        }
        #endregion

        #region STOP
        /// <summary>
        /// Stops live capture; the save item stays enabled only when the hold option keeps the last
        /// frame on screen. Always returns true.
        /// </summary>
        public bool Stop()
        {
            StopCapture();
            _capturingImage = false;

            // If user don't want to hold the picture, then disable the save button.
            if (m_dp_contextmenu_hold.IsChecked) { m_dp_contextmenu_save.IsEnabled = true; }
            else { m_dp_contextmenu_save.IsEnabled = false; }

            return true;
        }
        #endregion

        /// <summary>
        /// Reports the save item's enabled state, which Stop sets from the hold option.
        /// </summary>
        public bool GetImageHoldingStatus()
        {
            return m_dp_contextmenu_save.IsEnabled;
        }

        #region Disconnect
        /// <summary>
        /// Detaches the camera: removes the pixel-format callback while the camera reference is
        /// still set, stops any acquisition, closes the auxiliary windows and drops the transforms
        /// and bitmaps.
        /// </summary>
        public void Disconnect()
        {
            // Must run before _camera is cleared, since unregistering only acts while a camera is
            // attached.
            UnRegisterPixelFormatCallback();
            if (_capturingImage)
            { Stop(); }

            // Cleanup any opened window (except fpscontrol)
            if ((_recordingWindow != null) && (_recordingWindow.IsVisible))
            { _recordingWindow.Close(); }

            if ((_histogramWindow != null) && (_histogramWindow.IsVisible))
            { _histogramWindow.Close(); }

            if ((_heatMapControl != null) && (_heatMapControl.IsVisible))
            { _heatMapControl.Close(); }

            // Cleared before the transforms and bitmaps are dropped, so camera-guarded menu
            // handlers stop acting.
            _camera = null;
            try
            {
                // Dropped references are followed by a forced collection so the large bitmaps are
                // reclaimed promptly.
                scaleTransform = null;
                rotateTransform = null;
                _renderedBitmap = null;
                System.GC.Collect();
            }
            catch
            {
                // ignored
            }
        }

        #endregion

        /// <summary>
        /// Creates the recorder window on first use, then alternates between showing and hiding it.
        /// </summary>
        public void ToggleRecordingWindow()
        {
            // Open recording dialogue window
            if (_recordingWindow == null)
            {
                CreateRecorderWindow();
            }

            // Show or hide
            if (_recordingWindow.IsVisible)
            {
                _recordingWindow.Hide();
            }
            else
            {
                _recordingWindow.Show();
            }
        }

        /// <summary>
        /// Creates the histogram window on first use, then alternates between showing and hiding
        /// it.
        /// </summary>
        public void ToggleHistogramWindow()
        {
            // Create histogram window
            if (_histogramWindow == null)
            {
                CreateHistogramWindow();
            }

            // Show or hide / Toggle if open / close
            if (_histogramWindow.IsVisible)
            {
                _histogramWindow.Hide();
            }
            else
            {
                _histogramWindow.Show();
                // When shown while stopped with a held frame, the histogram is filled at once from
                // the stored images, since no new frames will arrive.
                if (!_isStarted && !_keepAlive && m_dp_contextmenu_hold.IsChecked && _currentRawImage != null && _currentConvertedImage != null)
                {
                    _histogramControl.UpdateCameraImage(_currentRawImage, _currentConvertedImage.bitmap);
                }
            }
        }


        /// <summary>
        /// Saves raw or as-displayed according to the save-mode menu choice.
        /// </summary>
        public void SaveImage()
        {
            SaveImageFile(_saveImageAsDisplayed);
        }

        // Starter Function
        public bool SetCamera(IManagedCamera camera, bool BeginAcquisition = true)
        {
          
            // Attaches a camera: builds the log prefix from its device ID, stops any running
            // capture, moves the pixel-format callback to the new camera, builds fresh workers,
            // and then starts capture or shows the logo. Always returns true; a failing Start
            // throws instead.
            _devInfo = new DeviceInformation(camera.GetTLDeviceNodeMap());
            if (!string.IsNullOrEmpty(_devInfo.DeviceID))
            {
                // Prefix used in every log line, e.g. ID 123 gives "[SN:123] "; empty when the
                // device reports no ID.
                _serialNumber = string.Format("[SN:{0}] ", _devInfo.DeviceID);
            }
            else
            {
                _serialNumber = "";
            }

            // A previous camera's capture is stopped before its callback and workers are replaced.
            if (_isCameraCapturing)
            {
                StopCapture();
            }

            // Unregistering must precede the assignment, because it works through the old camera's
            // node map.
            UnRegisterPixelFormatCallback();
            _camera = camera;
            RegisterPixelFormatCallback();

            // Initialize background convert worker
            _convertWorker = new BackgroundWorker();
            // New workers for each camera; StartCapture only runs them.
            _convertWorker.DoWork += ConvertWorkerDoWork;

            _convertWorker.WorkerSupportsCancellation = true;

            // Initialize background drawing worker
            _drawingWorker = new BackgroundWorker();
            _drawingWorker.DoWork += DrawingWorkerDoWork;
            _drawingWorker.WorkerSupportsCancellation = true;

            // Start or not
            if (BeginAcquisition == false)
            {
                // Without acquisition the logo is shown, and the first Loaded event of the scroll
                // viewer fits it once the viewport has a size.
                Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate {
                    m_displayArea.Source = _logo;
                    m_displayArea.UpdateLayout();
                    scrollviewer.Loaded += scrollViewer_Loaded;
                });

                // Initialize the ui - draws information collected from camera.
                InitializeUI();

                return true;
            }
            else
            {
                // Start throws on failure, so InitializeUI is skipped in that case.
                Start();
                // Initialize the ui - draws information collected from camera.
                InitializeUI();

                return true;
            }
        }

        // Solve scrollviewer loaded layout problem
        private void scrollViewer_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs once: fits the logo, then unsubscribes itself.
            if (!_scrollViewerResizeHandled)
            {
                StretchToFit();
                scrollviewer.Loaded -= scrollViewer_Loaded;
                _scrollViewerResizeHandled = true;
            }
        }

        /// <summary>
        /// Stops the capture thread and capture when a camera is attached; failures are only logged
        /// at debug level.
        /// </summary>
        public void CleanUp()
        {
            // Check if camera reference is null, if so run no further.
            if (_camera == null)
            { }
            else
            {
                // Stop capturing just in case
                try
                {
                    if (_cameraThread != null) { _cameraThread.StopCapture(); }
                    StopCapture();
                }
                catch (Exception e)
                {
                    log.Debug(string.Format("{0}There was a problem stopping capturing.", _serialNumber), e);
                }
            }
        }

        /// <summary>
        /// Goes through DrawImageEnable so bindings and settings listeners are notified.
        /// </summary>
        public void EnableDrawImage(bool drawImage)
        {
            DrawImageEnable = drawImage;
        }

        /// <summary>
        /// Shows or hides the two crosshair lines, repositioning them first when showing so they
        /// match the current viewbox size.
        /// </summary>
        internal void PaintCrosshair(bool visibility)
        {
            if (visibility)
            {
                MoveCrossHair();

                _vertical.Visibility = Visibility.Visible;
                _horizontal.Visibility = Visibility.Visible;
            }
            else
            {
                _vertical.Visibility = Visibility.Hidden;
                _horizontal.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Records the choice and paints immediately, whether or not an image is on screen.
        /// </summary>
        public void SetDrawCrosshair(bool enabled)
        {
            _drawCrosshair = enabled;
            PaintCrosshair(_drawCrosshair);
        }

        /// <summary>
        /// Called on a wheel zoom while stretch-to-fit is on; the flags tell the next
        /// SetStretchToFit(false) to snap to the step grid in that direction.
        /// </summary>
        public void SetZoomStretchToFit(bool zoomIn)
        {
            _zoomStretchToFit = true;
            _zoomIn = zoomIn;
        }

        /// <summary>
        /// Turning stretch on saves the zoom and fits; turning it off either snaps the fitted zoom
        /// to the step grid (after a wheel gesture) or restores the saved zoom, then re-centres the
        /// view.
        /// </summary>
        public void SetStretchToFit(bool enabled)
        {
            try
            {
                StretchToFitEnable = enabled;

                if (enabled)
                {
                    _oldZoomLevel = ZoomLevel;
                    StretchToFit();
                }
                else
                {
                    if (_zoomStretchToFit)
                    {
                        // Finds the band containing the fitted zoom: the last _zoomRange entry not
                        // above it.
                        for (int i = 0; i < _zoomRange.Length; i++)
                        {
                            if (ZoomLevel >= _zoomRange[i])
                            {
                                _lowerZoomIndex = i;
                            }
                        }
                        // Rounds to a multiple of the band's step: down when zooming in, up when
                        // zooming out. Example: fitted zoom 0.83 lies in the 0.5 band with step
                        // 0.125; the remainder is 0.08, so zooming in gives 0.75 and zooming out
                        // 0.875, and the wheel's CalculateZoom then steps one grid point further.
                        var zoomRate = _zoomRate[_lowerZoomIndex];
                        var rem = ZoomLevel % zoomRate;
                        ZoomLevel -= (_zoomIn ? rem : rem - zoomRate);
                    }
                    else
                    {
                        // Without a wheel gesture the zoom saved when stretch was switched on is
                        // restored.
                        ZoomLevel = _oldZoomLevel;
                    }
                    scaleTransform.ScaleX = ZoomLevel;
                    scaleTransform.ScaleY = ZoomLevel;

                    // Records the centre point so the scroll handler keeps it centred once the new
                    // extent is laid out.
                    Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                    _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Problem performing stretch to fit", ex);
            }
        }

        /// <summary>
        /// Raw-angle overload: sets the transform and stored angle directly, without menu sync or
        /// settings notification.
        /// </summary>
        public void SetRotationAngle(uint angle)
        {
            rotateTransform.Angle = angle;
            _rotationAngle = angle;
        }

        /// <summary>
        /// While the logo is shown only the stored angle changes, so the splash stays upright; the
        /// transform picks up the angle when an image is shown.
        /// </summary>
        public void SetRotationAngle(RotationAngle angle)
        {
            switch (angle)
            {
                case RotationAngle._0:
                    {
                        if (m_displayArea.Source != _logo) { rotateTransform.Angle = 0; } _rotationAngle = 0; break;
                    }
                case RotationAngle._90:
                    {
                        if (m_displayArea.Source != _logo) { rotateTransform.Angle = 90; } _rotationAngle = 90; break;
                    }
                case RotationAngle._180:
                    {
                        if (m_displayArea.Source != _logo) { rotateTransform.Angle = 180; } _rotationAngle = 180; break;
                    }
                case RotationAngle._270:
                    {
                        if (m_displayArea.Source != _logo) { rotateTransform.Angle = 270; } _rotationAngle = 270; break;
                    }
                default:
                    // Only the four defined angles are accepted.
                    throw new InvalidEnumArgumentException("Invalid rotation angle.");
            }

            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        /// <summary>
        /// Visibility always follows enabled; text and style change only when labelText is
        /// non-empty, so an empty string keeps the previous label text.
        /// </summary>
        public void SetInferenceLabel(bool enabled, string labelText)
        {
            // Show or hide label based on status
            _inferenceTextLabel.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;

            if (labelText.Length != 0)
            {
                _inferenceTextLabel.Text = labelText;
                _inferenceTextLabel.FontSize = _inferenceLabelFontSize;
                _inferenceTextLabel.FontFamily = _inferenceLabelFontFamily;
                _inferenceTextLabel.Foreground = _inferenceLabelFontColor;
            }
        }

        /// <summary>
        /// Creates a fresh statistics tracker for the newly attached camera.
        /// </summary>
        private void InitializeUI()
        {
            // Initialize info tracking.
            InitializeStreamInformation();
        }

        private void InitializeStreamInformation()
        {
            // Initialize utility class that handles keeping track of basic statistics and image information:
            _informationTracker = new StreamInformationTracker();
        }

        /// <summary>
        /// Copies the chosen image under its mutex, lets the user pick a file, checks the format
        /// against the filter, and saves; any failure is logged and shown in a message box.
        /// </summary>
        private void SaveImageFile(bool saveImageAsDisplayed)
        {

            try
            {
                // Working on a deep copy lets the mutex be released before the dialog opens, so
                // conversion isn't blocked while the user chooses, and the saved frame is the one
                // current when saving began.
                IManagedImage imageToSave = new ManagedImage();

                // As-displayed saves the BGRa8 converted image; otherwise the raw frame in its
                // camera format.
                if (saveImageAsDisplayed)
                {
                    try
                    {
                        _currentConvertedImageMutex.WaitOne();
                        imageToSave.DeepCopy(_currentConvertedImage);
                    }
                    finally { _currentConvertedImageMutex.ReleaseMutex(); }
                }
                else
                {
                    try
                    {
                        _currentRawImageMutex.WaitOne();
                        imageToSave.DeepCopy(_currentRawImage);
                    }
                    finally { _currentRawImageMutex.ReleaseMutex(); }
                }

                // Give the user an option to save the image
                if (_saveImageDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The filter index only gates the PGM check here; Save receives just the file
                    // name, including any extension the dialog added.
                    switch (_saveImageDialog.FilterIndex)
                    {
                        // Bitmap | .bmp
                        case 1:
                            {
                                break;
                            }
                        //  Portable Pixmap | .ppm
                        case 2:
                            {
                                break;
                            }
                        // Portable Greymap | .pgm
                        case 3:
                            {
                                // Check for valid image format
                                if (imageToSave.PixelFormat != PixelFormatEnums.Mono8 && imageToSave.PixelFormat != PixelFormatEnums.Mono16)
                                {
                                    // PGM accepts only Mono8 and Mono16, so a color or Bayer image
                                    // is rejected and its copy disposed.
                                    string runtimeMsg = "Non mono / raw images cannot be saved as PGM.\nPlease use Mono8 or Mono16 format.";
                                    System.Windows.Forms.MessageBox.Show(runtimeMsg, "Invalid file format", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    imageToSave.Dispose();
                                    return;
                                }

                                break;
                            }
                        // JPEG |.jpg, .jpeg
                        case 4:
                            {
                                break;
                            }
                        // Tag Image File Format (*.tiff)|*.tiff|
                        case 5:
                            {
                                break;
                            }
                        case 6:
                            {
                                break;
                            }
                        case 7:
                        case 8:
                            {
                                break;
                            }
                        default:
                            {
                                System.Windows.Forms.MessageBox.Show("Unknown file format specified.", "Invalid file format", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                imageToSave.Dispose();
                                return;
                            }
                    }
                    // Reached only when the dialog was confirmed and the format check passed.
                    imageToSave.Save(_saveImageDialog.FileName);
                }

                // Clean up image
                if (imageToSave != null)
                {
                    imageToSave.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("{0}Unable to save the image file.", _serialNumber), ex);
                string message = string.Format("Unable to save the image file. {0}", ex.Message);
                System.Windows.Forms.MessageBox.Show(message, "Invalid file format", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts live capture in a fixed order: begin camera acquisition, set _keepAlive, run the
        /// convert worker, replace the image-ready event, run the drawing worker, then start the
        /// capture thread. The workers must already be waiting before the capture thread starts
        /// delivering frames; the flags are set only once every step succeeded.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void StartCapture()
        {
            // Check status of capture, and either stop or start depending upon:
            if (_isCameraCapturing)
            {
                log.Error(string.Format("{0}Device is already capturing images.", _serialNumber));
                throw new Exception("Device is already capturing images.");
            }

            // Refuses to start while either worker from a previous session is still winding down.
            if (!IsReady())
            {
                throw new SpinnakerException("ImageDrawingControl is not ready. Please try again later.");
            }

            try
            {
                // Errors up to the workers' start are logged and rethrown, leaving
                // _isCameraCapturing and _isStarted false.
                _camera.BeginAcquisition();

                // Convert and draw threads
                _capturingImage = true;

                // Must be true before the workers run, or their loops exit immediately.
                _keepAlive = true;

                // Raw to BGRa8 Convert thread
                if (_convertWorker != null)
                {
                    _convertWorker.Dispose();
                }
                // The convert worker resets the raw-frame event itself before its first wait.
                _convertWorker.RunWorkerAsync();
                rotateTransform.Angle = _rotationAngle;

                if (_imageReadyEvent != null)
                {
                    _imageReadyEvent.Dispose();
                }

                // BGRa8 to Drawing image thread
                if (_drawingWorker != null)
                {
                    _drawingWorker.Dispose();
                }
                // A fresh event for this session, created before the drawing worker starts waiting
                // on it.
                _imageReadyEvent = new AutoResetEvent(false);
                _drawingWorker.RunWorkerAsync();
                SetDrawCrosshair(CrosshairDraw);
            }
            catch (Exception e)
            {
                log.Error(string.Format("{0}StartCapture() fail.", _serialNumber), e);
                throw;
            }

            // The capture thread is created with this control as owner and reused if one already
            // exists.
            if (_cameraThread == null)
            {
                _cameraThread = new WPFCameraCaptureThread(_camera, this);
            }
            // Start capture thread
            if (!_cameraThread.IsRunning())
            {
                try
                {
                    _cameraThread.StartCapture();
                }
                catch (Exception e)
                {
                    log.Error(string.Format("{0}Failed to start camera grab thread.", _serialNumber), e);
                    throw;
                }

            }
            else
            {
                // An already-running capture thread is reported but doesn't stop the start.
                log.Error(string.Format("{0}Grab thread is already running!", _serialNumber));
                MessageBox.Show("Grab thread is already running!");
            }

            SetDrawCrosshair(CrosshairDraw);
            SetInferenceLabel(InferenceLabelEnable, "");

            // Set last, so a failure earlier leaves the control in its stopped state.
            _isCameraCapturing = true;
            _isStarted = true;
        }

        /// <summary>
        /// Stops live capture or a running snap on the UI thread: cancels the workers and releases
        /// their waits, keeps or drops the last frame according to the hold option, stops and
        /// disposes the capture thread, and restores the logo or the held frame.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private unsafe void StopCapture()
        {
            // Nothing to stop when neither live capture nor a snap is running.
            if ((!_isCameraCapturing) && ((_snapOperationWorker == null) || ((_snapOperationWorker != null) && !_snapOperationWorker.IsBusy)))
            { return; }

            // Re-enters itself on the UI thread synchronously, since the rest touches WPF elements
            // and the bitmaps.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                        (ThreadStart)delegate
                        {
                            StopCapture();
                        }
                        );
                return;
            }

            Notice(log, string.Format("{0}End Acquisition.", _serialNumber));

            // Cancel snap operation / closed while operation is running.
            if ((_snapOperationWorker != null) && _snapOperationWorker.IsBusy)
            {
                // A busy snap is cancelled and the host told it finished.
                _snapOperationWorker.CancelAsync();
                if (OnSnapOperationFinished != null) { OnSnapOperationFinished(); }
            }

            // Clearing _keepAlive first makes both worker loops exit once their waits are released
            // below.
            _isStarted = false;
            _keepAlive = false;

            // Cancel current drawing worker progress and convert worker progress if busy
            if (_drawingWorker.IsBusy)
            {
                // The extra signal releases a drawing worker blocked waiting for a frame so it can
                // see the cancellation.
                _drawingWorker.CancelAsync();
                SetImageReadyEvent();
            }

            if (_convertWorker.IsBusy)
            {
                _convertWorker.CancelAsync();
                // The convert worker may be blocked waiting for a raw image; one signal lets it exit.
                SetRawImageReadyEvent();
            }

            #region Save the image even though user clicked on stop button, we don't want to lose the moment.
            try
            {
                // Held under the raw-image mutex so the convert worker can't swap the frame during
                // this step.
                _currentRawImageMutex.WaitOne();
                // With hold on, the stored raw frame is replaced by a new ManagedImage made from a
                // deep copy; with hold off it is released.
                if (HoldImageEnable)
                {
                    var preservedCopy = new ManagedImage();
                    preservedCopy.DeepCopy(_currentRawImage);

                    _currentRawImage.Dispose();
                    _currentRawImage = null;
                    _currentRawImage = new ManagedImage();
                    _currentRawImage.DeepCopy(preservedCopy);
                    preservedCopy.Dispose();
                }
                else
                {
                    if (_currentRawImage != null)
                    {
                        _currentRawImage.Dispose();
                        _currentRawImage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Problem creating converted image in StopCapture(). {0}", ex.Message));
            }
            finally { _currentRawImageMutex.ReleaseMutex(); }
            #endregion




            // Stop camera capture thread
            if (_cameraThread != null)
            {
                // The grab thread is stopped before being disposed below.
                _cameraThread.StopCapture();
            }

            // Stop the snap operation
            try
            {
                // Check if thread is idle
                if ((_snapOperationWorker != null) && (_snapOperationWorker.IsBusy))
                { _snapOperationWorker.CancelAsync(); }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Failed to stop snap operation", _serialNumber), ex);
            }

            // Dispose camera capture thread
            if (_cameraThread != null)
            {
                // Dropped so the next start or snap creates a new capture thread.
                _cameraThread.Dispose();
                _cameraThread = null;
            }

            // Without hold, or if no frame was ever drawn, the logo returns and overlays are
            // hidden.
            if (!m_dp_contextmenu_hold.IsChecked || _imageCounter == 0)
            {
                m_displayArea.Source = null;
                m_displayArea.Source = _logo;
                m_displayArea.UpdateLayout();
                PaintCrosshair(false);
                SetInferenceLabel(false, "");

            }

            // With hold on, the visible bitmap is refreshed from the stored converted image;
            // failures are ignored.
            if (m_dp_contextmenu_hold.IsChecked && _currentConvertedImage != null)
            {
                try
                {
                    // Actually more precise to remove entire rows.
                    var relevantByteCount = _currentConvertedImage.Stride * _currentConvertedImage.Height;
                    _renderedBitmap[_renderedBitmapIndex].WritePixels(new Int32Rect(0, 0, (int)_currentConvertedImage.Width, (int)_currentConvertedImage.Height), (IntPtr)_currentConvertedImage.NativeData, (int)relevantByteCount, (int)_currentConvertedImage.Stride);
                }
                catch { }
            }

            // Whenever the logo ends up on screen it is fitted and shown unrotated.
            if ((!m_dp_contextmenu_hold.IsChecked) || (m_displayArea.Source == _logo))
            {
                StretchToFit();
                rotateTransform.Angle = 0;
            }

            // Cleared last so a stop interrupted by an exception still counts as capturing.
            _isCameraCapturing = false;
        }

        /// <summary>
        /// Publishes statistics only while someone listens and a capture thread exists, since its
        /// chunk data and image info are the inputs.
        /// </summary>
        private void OnUpdateImageInformation(bool updateTimestamp = true)
        {
            if (OnUpdateStreamInformation != null && _cameraThread != null)
            {
                UpdateInferenceInfo(_cameraThread.RawImageChunkData);
                UpdateStreamInformation(_cameraThread.RawImageInfo, updateTimestamp);
                OnUpdateStreamInformation(_informationTracker.StreamInfo);
            }
        }
        /// <summary>
        /// Refreshes the tracker piece by piece; each part has its own try so one failure doesn't
        /// skip the rest.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void UpdateStreamInformation(ImageInfo rawImageInfo, bool updateTimeStamp)
        {
            // Update all information (during both PUSH and EXTERNAL mode)
            try
            {
                if (_cameraThread != null)
                {
                    try
                    {
                        UpdateBasicInfo();
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("{0}Problem updating basic info.", _serialNumber), ex);
                    }
                    try
                    {
                        _informationTracker.UpdateFrameRates(_processedFrameRate.GetFrameRate(), _displayedFrameRate.GetFrameRate(), _cameraThread.GetReceivedFPS());
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("{0}Problem updating frame rates.", _serialNumber), ex);
                    }
                    try
                    {
                        _informationTracker.UpdateImageInfo(rawImageInfo);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("{0}Problem updating raw image info.", _serialNumber), ex);
                    }
                    try
                    {
                        _informationTracker.UpdateInfoData(_camera, updateTimeStamp);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("{0}Problem updating info data.", _serialNumber), ex);
                    }
                }
                else
                {
                    // Without a capture thread only the cursor, zoom and display-size readouts are
                    // refreshed.
                    UpdateBasicInfo();
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem updating image information.", _serialNumber), ex);
            }
        }

        /// <summary>
        /// Builds the cursor, pixel-value, zoom and display-size strings for the tracker. While
        /// live, the pixel value comes from the drawing worker; when stopped with a held frame it
        /// is read here directly from the stored raw or converted image.
        /// </summary>
        private unsafe void UpdateBasicInfo()
        {
            string tempBuffer = string.Empty;
            string pixelValue = "";
            try
            {
                if (DrawImageEnable)
                {
                    // Update information the first time according to current pointer location
                    // WPF coordinates start from TopLeft corner (X,Y) => (0,0)
                    var currentCoordinates = System.Windows.Input.Mouse.GetPosition(m_displayArea);

                    // A -1 coordinate is treated as the pointer being outside.
                    if ((currentCoordinates.X == -1) || (currentCoordinates.Y == -1))
                    {
                        // Position outside bounds
                        tempBuffer = String.Format("X: N/A, Y: N/A");
                    }
                    else
                    {
                        // Constrain minimums
                        if (currentCoordinates.X < 0) { currentCoordinates.X = 0; }
                        if (currentCoordinates.Y < 0) { currentCoordinates.Y = 0; }

                        // Clamps to the image size, e.g. X = 1300 on a 1224-wide image reads 1224;
                        // the checks are skipped while the size is still zero.
                        if ((_imageWidth != 0) && (currentCoordinates.X >= _imageWidth)) { currentCoordinates.X = _imageWidth; }
                        if ((_imageHeight != 0) && currentCoordinates.Y >= _imageHeight) { currentCoordinates.Y = _imageHeight; }

                        // Coordinates are floored to whole pixels for display.
                        tempBuffer = String.Format("X:{0:0} , Y:{1:0} ", Math.Floor(currentCoordinates.X), Math.Floor(currentCoordinates.Y));

                        if (_trackPixel)
                        {
                            try
                            {
                                // While live, the position is published to this control and the
                                // capture thread, and the readout produced by the drawing worker
                                // is reused.
                                if (_keepAlive && DrawImageEnable)
                                {
                                    CursorPosition = currentCoordinates;
                                    _cameraThread.CursorPosition = currentCoordinates;

                                    // ConvertedImagePixelValue updated within DrawingWorker
                                    pixelValue = ConvertedImagePixelValue;
                                }
                                else
                                {
                                    // When stopped, a value is only read if a held frame is on
                                    // screen rather than the logo.
                                    if (m_displayArea.Source != _logo)
                                    {
                                        // The snap worker is replacing the stored images, so they
                                        // aren't read now.
                                        if (_snapOperationWorker != null && _snapOperationWorker.IsBusy)
                                        {
                                            // Snap operation on, worker thread is handling the _currentConvertedImage, don't update.
                                            pixelValue = string.Format("(N/A)");
                                        }
                                        else
                                        {
                                            // Even though image source has been set to _logo, we still have the image stored.

                                            ColorProcessingAlgorithm defaultColorProcessing = ManagedImage.GetDefaultColorProcessing();
                                            // With color processing off the value comes from the
                                            // raw frame in its own pixel format; otherwise RGB
                                            // from the converted image.
                                            if (defaultColorProcessing == ColorProcessingAlgorithm.NO_COLOR_PROCESSING)
                                            {
                                                if (_currentRawImage != null && !_currentRawImage.IsIncomplete)
                                                {
                                                    // Get current pixel value
                                                    uint bytesPerPixel = _currentRawImage.BitsPerPixel / 8;

                                                    // Byte offset = row × stride + column × bytes per
                                                    // pixel, e.g. (3, 1) in a Mono16 frame with stride
                                                    // 4096 gives 4096 + 6 = 4102.
                                                    int pixelPos = (int)Math.Floor(currentCoordinates.Y) * (int)_currentRawImage.Stride + (int)Math.Floor(currentCoordinates.X) * (int)bytesPerPixel;

                                                    byte[] pixelBytes = new byte[4];
                                                    for (int i = 0; i < bytesPerPixel; i++)
                                                    {
                                                        pixelBytes[i] = _currentRawImage.NativeData[pixelPos + i];
                                                    }
                                                    // The pixel's bytes are zero-extended to 32 bits in
                                                    // machine byte order; on a little-endian machine
                                                    // Mono16 bytes 0x34, 0x12 read as 0x1234 = 4660.
                                                    int intValue = BitConverter.ToInt32(pixelBytes, 0);
                                                    pixelValue = string.Format("({1}: {0})", intValue, _currentRawImage.PixelFormatName);
                                                }
                                                else
                                                {
                                                    pixelValue = string.Format("(N/A)");
                                                }
                                            }
                                            else
                                            {
                                                // Custom Color Processing ( Algorithm != NoColorProcessing) :
                                                if (_currentConvertedImage != null && !_currentConvertedImage.IsIncomplete)
                                                {
                                                    // Get current pixel value
                                                    int pixelPosImage = (int)Math.Floor(currentCoordinates.Y) * (int)_currentConvertedImage.Stride + (int)Math.Floor(currentCoordinates.X) * ((int)_currentConvertedImage.BitsPerPixel / 8);

                                                    // A position past the buffer end is pulled back to
                                                    // the last pixel, so the three-byte read stays inside
                                                    // the data.
                                                    if (pixelPosImage >= (int)_currentConvertedImage.DataSize)
                                                    {
                                                        // Strangely sometimes the cursor goes beyond this
                                                        pixelPosImage = (int)_currentConvertedImage.DataSize - ((int)_currentConvertedImage.BitsPerPixel / 8);
                                                    }

                                                    // Converted pixels are BGRa8, so R is at +2 and B at
                                                    // +0.
                                                    byte pR = _currentConvertedImage.NativeData[pixelPosImage + 2];
                                                    byte pG = _currentConvertedImage.NativeData[pixelPosImage + 1];
                                                    byte pB = _currentConvertedImage.NativeData[pixelPosImage + 0];
                                                    pixelValue = String.Format("(RGB: {0,2:000},{1,2:000},{2,2:000})", pR, pG, pB);
                                                }
                                                else
                                                {
                                                    pixelValue = string.Format("(N/A)");
                                                }
                                            }

                                        }
                                    }
                                    else
                                    {
                                        pixelValue = string.Format("(N/A)");
                                    }
                                }
                            }
                            catch (Exception exp)
                            {
                                log.Warn("Problem fetching pixel value info.", exp);
                                pixelValue = string.Format("(N/A)");
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Ignored.
            }

            try
            {
                // Cursor, zoom and display size are updated even if the readout above failed.
                _informationTracker.UpdateCursorPositions(tempBuffer, pixelValue);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem updating cursor position.", _serialNumber), ex);
            }

            try
            {
                tempBuffer = string.Empty;
                // Zoom as a whole percentage, e.g. 0.5 gives "50%".
                tempBuffer = string.Format("{0:0%}", ZoomLevel);
                _informationTracker.UpdateZoomLevel(tempBuffer);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem updating zoom level.", _serialNumber), ex);
            }

            try
            {
                // Displayed size is the viewbox size times the zoom, e.g. 1224×1024 at 0.5 gives
                // "(612,512)".
                tempBuffer = string.Format("({0:0},{1:0})", viewbox.ActualWidth * ZoomLevel, viewbox.ActualHeight * ZoomLevel);
                _informationTracker.UpdateDisplaySize(tempBuffer);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem updating display size.", _serialNumber), ex);
            }
        }

        /// <summary>
        /// Builds the class and confidence text from the frame's chunk data and shows it, but only
        /// while drawing and the label are enabled.
        /// </summary>
        private void UpdateInferenceInfo(ManagedChunkData chunkData)
        {
            if (DrawImageEnable && InferenceLabelEnable && chunkData != null)
            {
                string labelToDisplay = "Class: ";
                // Confidence is a fraction compared with a percentage threshold, e.g. 0.95 × 100 =
                // 95 passes a threshold of 90; below it only the confidence line is shown.
                if (chunkData.InferenceConfidence * 100 >= _inferenceLabelMinConfidence)
                {
                    string labelClassFromFile;
                    if (_inferenceLabelMap.TryGetValue(chunkData.InferenceResult, out labelClassFromFile))
                    {
                        labelToDisplay += labelClassFromFile;
                    }
                    else
                    {
                        labelToDisplay += chunkData.InferenceResult;
                    }
                }
                labelToDisplay += "\nConfidence: ";
                // Shown as a percentage with up to two decimals, e.g. 0.953 becomes 95.3%.
                labelToDisplay += chunkData.InferenceConfidence.ToString("#0.##%");

                SetInferenceLabel(InferenceLabelEnable, labelToDisplay);
            }
        }



        // ------------------------------Functions------------------------------ //

        private bool IsReady()
        {
            // Ready only when both workers of the previous session have finished.
            if (_drawingWorker != null)
            { return !_drawingWorker.IsBusy && !_convertWorker.IsBusy; }
            else
            { return false; }
        }

        /// <summary>
        ///  Pre-create the cross hair objects, only 2 objects will be created.
        /// </summary>
        private void PreCreateCrossHair()
        {
            _horizontal = new Line();
            _vertical = new Line();

            _horizontal.Stroke = _crosshairColor;
            _horizontal.StrokeThickness = _crosshairStrokeThickness;
            _horizontal.Fill = _crosshairColor;
            _vertical.Stroke = _crosshairColor;
            _vertical.StrokeThickness = _crosshairStrokeThickness;
            _vertical.Fill = _crosshairColor;

            // Added to imagegrid once; afterwards they are only moved, restyled and shown or
            // hidden.
            imagegrid.Children.Add(_vertical);
            imagegrid.Children.Add(_horizontal);

            _vertical.Visibility = Visibility.Hidden;
            _horizontal.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Creates the single inference label, hidden, with the stored font and colour, inset from
        /// the grid's top-left corner.
        /// </summary>
        private void PreCreateInferenceLabel()
        {
            _inferenceTextLabel = new TextBlock();
            _inferenceTextLabel.Text = "N/A";
            _inferenceTextLabel.FontSize = _inferenceLabelFontSize;
            _inferenceTextLabel.FontFamily = _inferenceLabelFontFamily;
            _inferenceTextLabel.Foreground = _inferenceLabelFontColor;
            _inferenceTextLabel.Visibility = Visibility.Hidden;
            _inferenceTextLabel.Margin = new Thickness(50, 50, 0, 0);
            imagegrid.Children.Add(_inferenceTextLabel);
        }

        /// <summary>
        /// Frees GDI bitmap handles, such as the one GetHbitmap returns in LoadLogo.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // This method is for converting the logo to BitMapSource type
        private void LoadLogo()
        {
            // Converts the embedded logo resource into a WPF BitmapSource once; GetHbitmap creates
            // a GDI handle that must be deleted after the conversion.
            var logo = SpinnakerNET.GUI.Properties.Resources.logo;
            var logoPtr = logo.GetHbitmap();

            try
            {
                _logo = Imaging.CreateBitmapSourceFromHBitmap(logoPtr, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // The bitmap source holds its own copy, so the GDI bitmap is freed here.
                DeleteObject(logoPtr);
                // Trigger GC to make finilzations sooner
                System.GC.Collect();
            }
        }

        // Check is whether it is in showing logo or image mode
        internal bool NotShowingLogo()
        {
            // Reference comparison: true for a camera frame or a cleared source, false only while
            // the splash is shown.
            return m_displayArea.Source != _logo;
        }

        // ---------- MOUSE FUNCTIONS ----------//
        // Mouse dragging scrollviewer events

        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Every move refreshes the cursor readout without touching the timestamp.
            OnUpdateImageInformation(updateTimestamp: false);

            if (_lastDragPoint.HasValue)
            {
                // While dragging, the view scrolls by the pointer movement, e.g. moving 20 px
                // right lowers the horizontal offset by 20, so the image follows the pointer.
                Point posNow = e.GetPosition(scrollviewer);

                double dX = posNow.X - _lastDragPoint.Value.X;
                double dY = posNow.Y - _lastDragPoint.Value.Y;

                _lastDragPoint = posNow;

                // The anchor is updated before scrolling so each move only applies its own delta.
                scrollviewer.ScrollToHorizontalOffset(scrollviewer.HorizontalOffset - dX);
                scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - dY);

                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
        }

        /// <summary>
        /// Starts a drag and captures the mouse when the press lands inside the viewport.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point posNow = e.GetPosition(scrollviewer);
            // Presses on the scrollbars lie outside the viewport and are left to the scrollbars.
            if (posNow.X <= scrollviewer.ViewportWidth && posNow.Y < scrollviewer.ViewportHeight) //make sure we still can use the scrollbars
            {
                scrollviewer.Cursor = Cursors.SizeAll;
                _lastDragPoint = posNow;
                Mouse.Capture(scrollviewer);
            }
        }

        /// <summary>
        /// Every zoom change updates CompressDisplay, which may switch the bitmap scaling mode.
        /// </summary>
        private double ZoomLevel
        {
            get { return _zoomLevel; }
            set
            {
                _zoomLevel = value;
                CompressDisplay = _zoomLevel < 1;
            }
        }

        /// <summary>
        /// Resets zoom to 100 % and re-centres; ignored while stretch-to-fit is on.
        /// </summary>
        private void ZoomTo100()
        {
            try
            {
                if (_stretchToFitEnabled) { return; }

                ZoomLevel = 1;

                // Actually set scale factor
                scaleTransform.ScaleX = 1;
                scaleTransform.ScaleY = 1;

                // Records the centre point so the scroll handler keeps it centred after the extent
                // changes.
                Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);

                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem zooming to 100%.", _serialNumber), ex);
            }
        }
        /// <summary>
        /// Steps the zoom by the rate of the band it lies in. Example: at 1.0 the band is [0.5, 2]
        /// with step 0.125, giving 1.125 in or 0.875 out. On a band edge zooming out uses the lower
        /// band's step: at 2.0 in gives 4, out gives 1.875.
        /// </summary>
        private void CalculateZoom(bool zoomIn)
        {
            // The limits stop stepping past the ends and keep the rate lookups in range: no rate
            // exists above the last edge or below the first.
            if (ZoomLevel <= _zoomRange[0] && !zoomIn)
            {
                return;
            }
            else if (ZoomLevel >= _zoomRange[ZoomRangeEnd] && zoomIn)
            {
                return;
            }
            else
            {
                // After the loop, the lower index is the last edge not above the zoom and the
                // upper index the first edge not below it; they are equal exactly when the zoom
                // sits on an edge.
                for (int i = 0; i < _zoomRange.Length; i++)
                {
                    if (ZoomLevel >= _zoomRange[i])
                    {
                        _lowerZoomIndex = i;
                    }
                    if (ZoomLevel <= _zoomRange[ZoomRangeEnd - i])
                    {
                        _upperZoomIndex = ZoomRangeEnd - i;
                    }
                }

                // Strictly inside a band both directions use that band's step; on an edge zooming
                // in uses the band above and zooming out the band below, e.g. at 0.5 in adds 0.125
                // and out subtracts 0.0625.
                double zoomRate = (_upperZoomIndex != _lowerZoomIndex) ?
                    (zoomIn ? _zoomRate[_lowerZoomIndex] : -(_zoomRate[_lowerZoomIndex])) :
                    (zoomIn ? _zoomRate[_lowerZoomIndex] : -_zoomRate[_lowerZoomIndex - 1]);

                ZoomLevel += zoomRate;
                // The transform is stepped by the same amount, which keeps it equal to ZoomLevel
                // as long as both started equal.
                scaleTransform.ScaleX += zoomRate;
                scaleTransform.ScaleY += zoomRate;
            }
        }

        /// <summary>
        /// Keyboard zoom-in around the viewport centre; ignored while stretch-to-fit is on or the
        /// logo is shown.
        /// </summary>
        public void ZoomIn()
        {
            try
            {
                // Stretch-to-fit owns the scale while it is on, and the logo is never zoomed.
                if (_stretchToFitEnabled || m_displayArea.Source == _logo) { return; }

                CalculateZoom(true);

                Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);

                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem zooming in.", _serialNumber), ex);
            }
        }

        /// <summary>
        /// Keyboard zoom-out, the mirror of ZoomIn.
        /// </summary>
        public void ZoomOut()
        {
            try
            {
                if (_stretchToFitEnabled || m_displayArea.Source == _logo) { return; }
                CalculateZoom(false);

                Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);

                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem zooming out.", _serialNumber), ex);
            }
        }

        /// <summary>
        /// Ignored while the logo is shown; the loupe itself appears on the next entry into the
        /// viewbox.
        /// </summary>
        public void ToggleLoupeTool()
        {
            try
            {
                if (m_displayArea.Source == _logo) { return; }
                _enableLoupeTool = !_enableLoupeTool;
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("{0}Problem {1} loupe tool", _serialNumber, !_enableLoupeTool ? "enabling" : "disabling"), ex);
            }
        }


        /// <summary>
        /// Both the numeric keypad and main keyboard plus and minus keys zoom.
        /// </summary>
        private void UserControl_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Zoom in/out via pressing + or -
            if ((e.Key == Key.Add) || (e.Key == Key.OemPlus))
            {
                ZoomIn();
            }
            else if ((e.Key == Key.Subtract) || (e.Key == Key.OemMinus))
            {
                ZoomOut();
            }
        }

        // Performs zoom on scrollviewer (across hardware with mousewheel)
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel events over the logo are swallowed so the scroll viewer doesn't scroll it.
            if (!NotShowingLogo())
            {
                e.Handled = true;
                return;
            }
            bool zoomIn = e.Delta > 0;
            // Wheel zoom during stretch-to-fit records the direction and unchecks the stretch
            // item, so the fitted zoom is snapped to the step grid before this step applies.
            if (_stretchToFitEnabled)
            {
                SetZoomStretchToFit(zoomIn);
                m_dp_contextmenu_stretch.IsChecked = false;
            }
            // Stored so the scroll handler keeps the point under the mouse fixed rather than the
            // centre.
            _lastMousePositionOnTarget = Mouse.GetPosition(imagegrid);

            // The step is applied after any stretch unchecking above has snapped the zoom.
            CalculateZoom(zoomIn);
            Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
            _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);

            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Set by the snap completion handler and reset when drawing restarts; the hold handler
        /// keeps a snapped frame on screen while it is set.
        /// </summary>
        private bool _snappedLastImage = false;

        /// <summary>
        /// Ends a drag: the cursor is hidden again if the loupe is on and the pointer is over the
        /// image, and mouse capture is released.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_inViewbox && _enableLoupeTool)
            {
                // Forcibly disable arrow cursor when loupe tool is enabled
                scrollviewer.Cursor = Cursors.None;
            }
            else
            {
                scrollviewer.Cursor = Cursors.Arrow;
            }

            scrollviewer.ReleaseMouseCapture();
            _lastDragPoint = null;
        }

        /// <summary>
        /// After a zoom changes the extent, scrolls so the remembered anchor (mouse point, else
        /// viewport centre) lands where it was before.
        /// </summary>
        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
            {
                Point? targetBefore = null;
                Point? targetNow = null;

                // With no mouse anchor, the viewport centre before the zoom is compared with the
                // centre now.
                if (!_lastMousePositionOnTarget.HasValue)
                {
                    if (_lastCenterPositionOnTarget.HasValue)
                    {
                        Point centerOfViewport = new Point(scrollviewer.ViewportWidth / 2,
                                                           scrollviewer.ViewportHeight / 2);
                        Point centerOfTargetNow =
                              scrollviewer.TranslatePoint(centerOfViewport, imagegrid);

                        targetBefore = _lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    // The mouse anchor is used once and cleared, so later scrolls fall back to the
                    // centre.
                    targetBefore = _lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(imagegrid);

                    _lastMousePositionOnTarget = null;
                }

                // Plain scrolling changes no extent and never reaches this point, so dragging
                // isn't fought.
                if (targetBefore.HasValue)
                {
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    // Extent over grid size converts a drift in grid units to scroll units, e.g.
                    // extent 2000 and grid width 1000 give 2, so a 30-unit drift scrolls by 60.
                    double multiplicatorX = (e.ExtentWidth / imagegrid.ActualWidth);
                    double multiplicatorY = (e.ExtentHeight / imagegrid.ActualHeight);

                    double newOffsetX = scrollviewer.HorizontalOffset -
                                         dXInTargetPixels * multiplicatorX;
                    double newOffsetY = scrollviewer.VerticalOffset -
                                         dYInTargetPixels * multiplicatorY;

                    // A zero-sized grid makes the factors invalid; the scroll is skipped in that
                    // case.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }

                    scrollviewer.ScrollToHorizontalOffset(newOffsetX);
                    scrollviewer.ScrollToVerticalOffset(newOffsetY);
                }
            }
        }

        /// <summary>
        /// Applies the smaller of two scale factors so the whole image fits in both directions,
        /// then re-centres and moves the crosshair; any failure is ignored.
        /// </summary>
        private void ApplyScaleFactor(double scaleX, double scaleY)
        {
            try
            {
                // Infinity comes from dividing by a zero viewbox size before layout; such a fit is
                // skipped.
                if (double.IsInfinity(scaleX) || double.IsInfinity(scaleY)) { return; }
                
                // Example: factors 0.5 and 0.6 give 0.5, so the image fits the tighter dimension.
                double minScaleFactor = scaleX < scaleY ? scaleX : scaleY;

                ZoomLevel = minScaleFactor;

                // Actually set scale factor
                scaleTransform.ScaleX = minScaleFactor;
                scaleTransform.ScaleY = minScaleFactor;

                Point center = new Point(scrollviewer.ViewportWidth / 2, scrollviewer.ViewportHeight / 2);
                _lastCenterPositionOnTarget = scrollviewer.TranslatePoint(center, imagegrid);

                if (_drawCrosshair)
                {
                    MoveCrossHair();
                }
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Fits to an explicit size, used while the scroll viewer is resizing and its viewport
        /// values may not yet be updated.
        /// </summary>
        private void StretchToFit(Size newSize)
        {
            try
            {
                double scaleX = newSize.Width / viewbox.ActualWidth;
                double scaleY = newSize.Height / viewbox.ActualHeight;

                ApplyScaleFactor(scaleX, scaleY);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fits to the scroll viewer's current viewport, e.g. an 800×600 viewport and a 1600×1000
        /// viewbox give min(0.5, 0.6) = 0.5.
        /// </summary>
        private void StretchToFit()
        {
            // Auto calculate scale factor for fit into window:
            try
            {
                var scaleX = scrollviewer.ViewportWidth / viewbox.ActualWidth;
                var scaleY = scrollviewer.ViewportHeight / viewbox.ActualHeight;

                ApplyScaleFactor(scaleX, scaleY);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refits on resize when stretch is on or the logo is shown, and keeps the crosshair
        /// centred.
        /// </summary>
        private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_stretchToFitEnabled)
            {
                StretchToFit(e.NewSize);
            }

            // Resize bottom splash screen to fit the window
            try
            {
                // The logo is always refitted on resize, whatever the stretch setting.
                if (m_displayArea.Source == _logo)
                {
                    StretchToFit(e.NewSize);
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("{0}There was a problem auto fitting background image.", _serialNumber), ex);
            }

            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
        }

        #region Cross Hair
        /// <summary>
        /// Limits value to [min, max]; if min exceeds max, the min check runs last and min wins.
        /// </summary>
        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            T result = value;
            if (value.CompareTo(max) > 0)
                result = max;
            if (value.CompareTo(min) < 0)
                result = min;
            return result;
        }

        /// <summary>
        /// Set the position of the cross hair.
        /// </summary>
        private void MoveCrossHair()
        {
            // Lines are placed about the viewbox centre plus the stored offsets, clamped to [0,
            // size − 1]. Example: a 1000×800 viewbox, 50 % length and zero offsets give a
            // horizontal line from x 250 to 750 at y 400 and a vertical line from y 200 to 600 at
            // x 500.
            double maxWidth = viewbox.ActualWidth - 1;
            double maxHeight = viewbox.ActualHeight - 1;
            double horizontalPos = viewbox.ActualWidth / 2;
            double verticalPos = viewbox.ActualHeight / 2;
            double offsetX = _crosshairOffsetX;
            double offsetY = _crosshairOffsetY;
            // Line length is a percentage of each dimension with a floor of 10 units, so a short
            // setting stays visible on a small view.
            double lineLengthX = Math.Max(viewbox.ActualWidth * _crosshairLineLength / 100.0, 10);
            double lineLengthY = Math.Max(viewbox.ActualHeight * _crosshairLineLength / 100.0, 10);

            // At 100 % the lines span the whole viewbox and ignore the offset along their own
            // direction.
            if (_crosshairLineLength == 100)
            {
                _horizontal.X1 = 0;
                _horizontal.X2 = maxWidth;

                _vertical.Y1 = 0;
                _vertical.Y2 = maxHeight;
            }
            else
            {
                _horizontal.X1 = Clamp<double>(horizontalPos - lineLengthX / 2 + offsetX, 0, maxWidth);
                _horizontal.X2 = Clamp<double>(horizontalPos + lineLengthX / 2 + offsetX, 0, maxWidth);

                _vertical.Y1 = Clamp<double>(verticalPos - lineLengthY / 2 + offsetY, 0, maxHeight);
                _vertical.Y2 = Clamp<double>(verticalPos + lineLengthY / 2 + offsetY, 0, maxHeight);
            }

            // The offset moves each line across its own direction, still clamped inside the
            // viewbox.
            _horizontal.Y1 = Clamp<double>(verticalPos + offsetY, 0, maxHeight);
            _horizontal.Y2 = Clamp<double>(verticalPos + offsetY, 0, maxHeight);

            _vertical.X1 = Clamp<double>(horizontalPos + offsetX, 0, maxWidth);
            _vertical.X2 = Clamp<double>(horizontalPos + offsetX, 0, maxWidth);

            _horizontal.StrokeThickness = _crosshairStrokeThickness;
            _vertical.StrokeThickness = _crosshairStrokeThickness;
        }

        #endregion

        /// <summary>
        /// Keeps the crosshair centred when the image's layout size changes.
        /// </summary>
        private void viewbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_drawCrosshair)
            {
                MoveCrossHair();
            }
        }

        /// <summary>
        /// Hides the loupe; the arrow cursor is restored only when no drag is in progress.
        /// </summary>
        private void viewbox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            LoupeRectangle.Visibility = System.Windows.Visibility.Hidden;

            // Restore visible mouse cursor when mouse leaves the grid
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                scrollviewer.Cursor = Cursors.Arrow;
            }
            _inViewbox = false;
        }

        private void viewbox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The loupe and the hidden cursor apply only when the loupe is enabled at the moment
            // the pointer enters.
            LoupeRectangle.Visibility = (_enableLoupeTool) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // Hide mouse cursor within viewport
            if (_enableLoupeTool)
            {
                scrollviewer.Cursor = Cursors.None;
            }
            _inViewbox = true;
        }

        /// <summary>
        /// Centres the loupe rectangle on the pointer and points its brush at the surrounding area.
        /// </summary>
        private void viewbox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_enableLoupeTool)
            {
                var currentPoint = e.GetPosition(viewbox);
                // The brush's source square is the rectangle width times the ratio, centred on the
                // pointer, e.g. 400 × 0.3 = 120 units, 60 on each side.
                double loupeSize = LoupeRectangle.ActualWidth * _loupeAspectRatio;
                double offset = loupeSize / 2;
                Rect bounds = new Rect(currentPoint.X - offset, currentPoint.Y - offset, loupeSize, loupeSize);
                LoupeBrush.Viewbox = bounds;
                // Offsets by half the rectangle size so the rectangle is centred on the pointer.
                LoupeRectangle.SetValue(Canvas.LeftProperty, currentPoint.X - (LoupeRectangle.ActualWidth / 2));
                LoupeRectangle.SetValue(Canvas.TopProperty, currentPoint.Y - (LoupeRectangle.ActualHeight / 2));
            }
        }

        #region Window Creators

        /// <summary>
        /// Builds the recorder window around a RecorderControl bound to the current camera; closing
        /// only hides it.
        /// </summary>
        private void CreateRecorderWindow()
        {
            _recordingWindow = new Window();
            _recorderControl = new RecorderControl();
            _recordingWindow.Content = _recorderControl;
            _recorderControl.CameraObject = _camera;
            _recordingWindow.Title = string.Format("Recording Window - {0} ({1})", _devInfo.DeviceModelName, _devInfo.DeviceID);
            _recordingWindow.SizeToContent = SizeToContent.Height;
            _recordingWindow.ResizeMode = ResizeMode.CanMinimize;
            _recordingWindow.Width = 450;
            _recordingWindow.Closing += RecorderWindow_Closing;
            // On dispatcher shutdown the hide-instead-of-close handlers are detached.
            _recordingWindow.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        /// <summary>
        /// Hosts the WinForms histogram control in a WPF window through WindowsFormsHost; closing
        /// only hides it.
        /// </summary>
        private void CreateHistogramWindow()
        {
            _histogramWindow = new Window();
            _histogramControl = new HistogramControlInternal();
            _histogramControl.Margin = new System.Windows.Forms.Padding(3);
            WindowsFormsHost windowsFormsHost = new WindowsFormsHost();
            windowsFormsHost.Child = _histogramControl;
            windowsFormsHost.Padding = new Thickness(30);
            _histogramWindow.Content = windowsFormsHost;
            _histogramWindow.Width = 740;
            _histogramWindow.Height = 600;
            _histogramWindow.Title = string.Format("Histogram - {0} {1}", _devInfo.DeviceDisplayName, _devInfo.DeviceID);
            _histogramWindow.ResizeMode = ResizeMode.CanMinimize;
            _histogramWindow.Closing += HistogramWindow_Closing;
            _histogramWindow.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        /// <summary>
        /// On shutdown, cleans up the histogram control and detaches every hide-on-close handler so
        /// the windows can close; errors are logged at debug level.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                // Ensure references are removed upon shutdown
                if (_histogramControl != null) { _histogramControl.Cleanup(); }
                if (_histogramWindow != null) { _histogramWindow.Closing -= HistogramWindow_Closing; }
                if (_recordingWindow != null) { _recordingWindow.Closing -= RecorderWindow_Closing; }
                if (_fpsControl != null)
                {
                    _fpsControl.Closing -= fpsControl_Closing;
                }
            }
            catch (Exception ex)
            {
                log.Debug(string.Format("{2} {0} {1}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "", _serialNumber));
            }
        }

        private void HideHistogram()
        {
            if (_histogramWindow != null)
            {
                try
                {
                    _histogramWindow.Hide();
                }
                catch (Exception ex)
                {
                    log.Debug(string.Format("{2} {0} {1}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "", _serialNumber));
                }
            }
        }

        private void HideRecorder()
        {
            if (_recordingWindow != null)
            {
                try
                {
                    _recordingWindow.Hide();
                }
                catch (Exception ex)
                {
                    log.Debug(string.Format("{2} {0} {1}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "", _serialNumber));
                }
            }
        }

        /// <summary>
        /// Cancelling the close keeps the window and its control alive for the next toggle.
        /// </summary>
        private void HistogramWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true; // Don't dispose, just hide
            _histogramWindow.Hide();
        }

        private void RecorderWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true; // Don't dispose, just hide
            _recordingWindow.Hide();
        }
        #endregion

        #region Singular Node Callback
        /// <summary>
        /// Subscribes to PixelFormat node updates for the current camera and applies the current
        /// format once: Bayer detection for the scaling mode, polarization support and the
        /// polarization menu captions.
        /// </summary>
        internal void RegisterPixelFormatCallback()
        {
            /* Utilize the event callback so the menu updates automatically regardless */

            if ((_camera != null) && (_nodeMap == null))
            {
                _nodeMap = _camera.GetNodeMap();
                // If the node is missing or unreadable, _nodeMap stays set without a subscription,
                // and later registration attempts are skipped until UnRegisterPixelFormatCallback.
                IEnum enumeration = _nodeMap.GetNode<IEnum>("PixelFormat");
                if (enumeration == null || !enumeration.IsReadable)
                {
                    return;
                }

                string pixelFormat = enumeration.Value.String;
                // Any name containing "Bayer", including BayerRGPolarized8, counts as Bayer for
                // the scaling mode.
                BayerFormat = pixelFormat.Contains("Bayer");

                enumeration.Updated += OnPixelFormatNodeUpdate;
                // Mono polarized sensors enable the Stokes heatmap item and disable color
                // processing.
                if (pixelFormat == "Polarized8")
                {
                    PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_MONO;
                    QuarterDOLPTitle = "Heatmap (DoLP)";
                    QuarterAOPTitle = "Heatmap (AoP)";
                    FullDOLPTitle = "Full Resolution Heatmap (DoLP)";
                    FullAOPTitle = "Full Resolution Heatmap (AoP)";
                    m_dp_contextmenu_polarization.IsEnabled = true;
                    m_dp_contextmenu_polar_stokes_heatmap.IsEnabled = true;
                    m_dp_contextmenu_color_processing.IsEnabled = false;
                }
                else if (enumeration.Value.String == "BayerRGPolarized8")
                {
                    PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_COLOR;
                    QuarterDOLPTitle = "Quarter Resolution DoLP";
                    QuarterAOPTitle = "Quarter Resolution AoP";
                    FullDOLPTitle = "Full Resolution DoLP";
                    FullAOPTitle = "Full Resolution AoP";
                    m_dp_contextmenu_polarization.IsEnabled = true;
                    m_dp_contextmenu_polar_stokes_heatmap.IsEnabled = false;
                    m_dp_contextmenu_color_processing.IsEnabled = true;
                }
                else
                {
                    // Non-polarized formats disable the polarization menu.
                    PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE;
                    m_dp_contextmenu_polarization.IsEnabled = false;
                    m_dp_contextmenu_color_processing.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Removes the node-update subscription and clears _nodeMap so a later
        /// RegisterPixelFormatCallback registers afresh.
        /// </summary>
        internal void UnRegisterPixelFormatCallback()
        {
            if ((_camera != null) && (_nodeMap != null))
            {
                IEnum enumeration = _nodeMap.GetNode<IEnum>("PixelFormat");
                // Cleared even when the node can't be found, so registration isn't blocked
                // afterwards.
                _nodeMap = null;
                if (enumeration == null)
                {
                    return;
                }

                enumeration.Updated -= OnPixelFormatNodeUpdate;
            }
        }

        /// <summary>
        /// Runs when the camera's PixelFormat changes and repeats the registration-time mapping, so
        /// menus and scaling follow the new format.
        /// </summary>
        private void OnPixelFormatNodeUpdate(SpinnakerNET.GenApi.INode node)
        {
            SpinnakerNET.GenApi.IEnum enumeration = (SpinnakerNET.GenApi.IEnum)node;
            if (enumeration == null || !enumeration.IsReadable)
            {
                return;
            }

            string pixelFormat = enumeration.Value.String;
            BayerFormat = pixelFormat.Contains("Bayer");

            if (pixelFormat == "Polarized8")
            {
                PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_MONO;
                QuarterDOLPTitle = "Heatmap (DoLP)";
                QuarterAOPTitle = "Heatmap (AoP)";
                FullDOLPTitle = "Full Resolution Heatmap (DoLP)";
                FullAOPTitle = "Full Resolution Heatmap (AoP)";
                m_dp_contextmenu_polarization.IsEnabled = true;
                m_dp_contextmenu_polar_stokes_heatmap.IsEnabled = true;
                m_dp_contextmenu_color_processing.IsEnabled = false;
            }
            else if (enumeration.Value.String == "BayerRGPolarized8")
            {
                PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_COLOR;
                m_dp_contextmenu_polarization.IsEnabled = true;
                m_dp_contextmenu_color_processing.IsEnabled = !(m_dp_contextmenu_polar_off.IsChecked);
                QuarterDOLPTitle = "Quarter Resolution DoLP";
                QuarterAOPTitle = "Quarter Resolution AoP";
                FullDOLPTitle = "Full Resolution DoLP";
                FullAOPTitle = "Full Resolution AoP";
                m_dp_contextmenu_polar_stokes_heatmap.IsEnabled = false;
                m_dp_contextmenu_color_processing.IsEnabled = true;
            }
            else
            {
                PolarHandle.PolarizationSupport = PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE;
                m_dp_contextmenu_polarization.IsEnabled = false;
                // Color processing stays available for any non-polarized format whose name doesn't
                // contain "Mono".
                m_dp_contextmenu_color_processing.IsEnabled = !pixelFormat.Contains("Mono");
            }
        }
        #endregion

        #region UI HANDLING - RIch Context BUTTON FOR USER CONFIGURING DEVICE ATTRIBUTES
        /// <summary>
        /// Opens the root grid's context menu at the grid, when it has one.
        /// </summary>
        private void OpenContextMenu()
        {
            if (rootGrid.ContextMenu != null)
            {
                rootGrid.ContextMenu.PlacementTarget = rootGrid;
                rootGrid.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The two save-mode items act as a radio pair; the choice is saved immediately.
        /// </summary>
        private void m_dp_contextmenu_save_raw_OnClick(object sender, RoutedEventArgs e)
        {
            m_dp_contextmenu_save_raw.IsChecked = true;
            m_dp_contextmenu_save_display.IsChecked = false;
            _saveImageAsDisplayed = false;
            SaveSettings();
        }

        private void m_dp_contextmenu_save_display_OnClick(object sender, RoutedEventArgs e)
        {
            m_dp_contextmenu_save_raw.IsChecked = false;
            m_dp_contextmenu_save_display.IsChecked = true;
            _saveImageAsDisplayed = true;
            SaveSettings();
        }


        /// <summary>
        /// Saving needs an attached camera and a real image on screen.
        /// </summary>
        private void m_dp_contextmenu_save_Click(object sender, RoutedEventArgs e)
        {
            if ((_camera != null) && NotShowingLogo())
            {
                SaveImageFile(_saveImageAsDisplayed);
            }
        }

        // Determines if image gets stretched to fit current window size
        private void m_dp_contextmenu_stretch_Checked(object sender, RoutedEventArgs e)
        {
            // Stretch changes apply only when a real image is shown.
            if ((_camera != null) && NotShowingLogo())
            {
                // A stretch chosen from the menu clears the wheel-snap flag, so a later uncheck
                // restores the saved zoom.
                _zoomStretchToFit = false;
                SetStretchToFit(m_dp_contextmenu_stretch.IsChecked);
            }
        }

        private void m_dp_contextmenu_stretch_Unchecked(object sender, RoutedEventArgs e)
        {
            if ((_camera != null) && NotShowingLogo())
            {
                SetStretchToFit(m_dp_contextmenu_stretch.IsChecked);
            }
        }

        // Enables drawing image at cost of performance
        private void m_dp_contextmenu_draw_Checked(object sender, RoutedEventArgs e)
        {
            // Guarded by the camera so the initial check set in the constructor can't trigger it.
            if (_camera != null)
            {
                EnableDrawImage(m_dp_contextmenu_draw.IsChecked);
            }
        }

        private void m_dp_contextmenu_draw_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_camera != null)
            {
                EnableDrawImage(m_dp_contextmenu_draw.IsChecked);
            }
        }

        // Draw center crosshair for camera conviniently tracking objects through the center of the camera
        private void m_dp_contextmenu_crosshair_Checked(object sender, RoutedEventArgs e)
        {
            // Crosshair changes from the menu apply only over a real image.
            if ((_camera != null) && NotShowingLogo())
            {
                SetDrawCrosshair(m_dp_contextmenu_crosshair.IsChecked);
            }
        }

        private void m_dp_contextmenu_crosshair_Unchecked(object sender, RoutedEventArgs e)
        {
            if ((_camera != null) && NotShowingLogo())
            {
                SetDrawCrosshair(m_dp_contextmenu_crosshair.IsChecked);
            }
        }

        // Common handler for uncheck group menu items in submenu
        private void m_sb_contextmenu_uncheck_Click(object sender, RoutedEventArgs e)
        {
            // Makes checkable siblings behave like radio items: every other checkable item under
            // the same parent is unchecked.
            if (sender is MenuItem)
            {
                IEnumerable<MenuItem> checkableMenuItems = null; // create a null copy of checkables.

                MenuItem miSource = (MenuItem)sender;
                // The parent may be the context menu itself or a submenu item.
                if (miSource.Parent is ContextMenu)                                                     // Preceeding by MenuItems
                    checkableMenuItems = ((ContextMenu)miSource.Parent).Items.OfType<MenuItem>();
                if (miSource.Parent is MenuItem)                                                        //  Preceeding by other submenus
                    checkableMenuItems = ((MenuItem)miSource.Parent).Items.OfType<MenuItem>();

                if (checkableMenuItems != null)
                {
                    foreach (MenuItem item in checkableMenuItems)
                    {
                        // Items that aren't checkable, and the clicked item, are left as they are.
                        if (item.IsCheckable)
                            if (item != miSource)
                                item.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Each color-processing handler checks only its own item, records the choice, sets it as
        /// the image library's default for all later conversions, and updates NoColorProcessing for
        /// the scaling mode.
        /// </summary>
        private void m_dp_contextmenu_None_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_None.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NO_COLOR_PROCESSING;
            // The library default is global, so it also decides which readout path UpdateBasicInfo
            // and the drawing worker use.
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.NO_COLOR_PROCESSING);

            // Only this choice enables the smoothed scaling for shrunken Bayer images.
            NoColorProcessing = true;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_NearFast_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_NearFast.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.NEAREST_NEIGHBOR);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_NearAvg_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_NearAvg.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.NEAREST_NEIGHBOR_AVG;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.NEAREST_NEIGHBOR_AVG);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_Bilinear_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Bilinear.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.BILINEAR;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.BILINEAR);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_EdgeSensing_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_EdgeSensing.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.EDGE_SENSING;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.EDGE_SENSING);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_HQLinear_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_HQLinear.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.HQ_LINEAR;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.HQ_LINEAR);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_IPP_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_IPP.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.IPP;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.IPP);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_Directional_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Directional.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.DIRECTIONAL_FILTER;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.DIRECTIONAL_FILTER);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_Rigorous_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_Rigorous.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.RIGOROUS;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.RIGOROUS);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        private void m_dp_contextmenu_WeightedDirectional_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllColorProcessingMethods();
            m_dp_contextmenu_WeightedDirectional.IsChecked = true;
            _currentColorProcessingMethod = ColorProcessingAlgorithm.WEIGHTED_DIRECTIONAL_FILTER;
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.WEIGHTED_DIRECTIONAL_FILTER);

            NoColorProcessing = false;
            if (OnSettingsChanged != null) { OnSettingsChanged(); }
        }

        // Select convert algorithm
        private void uncheckAllColorProcessingMethods()
        {
            // Clears every item of the color-processing group before the caller checks one.
            m_dp_contextmenu_None.IsChecked = false;
            m_dp_contextmenu_NearFast.IsChecked = false;
            m_dp_contextmenu_NearAvg.IsChecked = false;
            m_dp_contextmenu_Bilinear.IsChecked = false;
            m_dp_contextmenu_EdgeSensing.IsChecked = false;
            m_dp_contextmenu_HQLinear.IsChecked = false;
            m_dp_contextmenu_IPP.IsChecked = false;
            m_dp_contextmenu_Directional.IsChecked = false;
            m_dp_contextmenu_Rigorous.IsChecked = false;
            m_dp_contextmenu_WeightedDirectional.IsChecked = false;
        }
        /// <summary>
        /// Applies a polarization method to the shared helper, updates the heatmap settings window
        /// if open, and notifies settings listeners.
        /// </summary>
        private void SetPolarMethodAndContextControl(PolarizationMethod polarizationMethod)
        {
            PolarHandle.PolarizationMethod = polarizationMethod;
            // Heatmap settings apply only to mono polarized cameras and not to the quad view.
            bool enableHeatmap = (polarizationMethod != PolarizationMethod.POLAR_QUAD) && !PolarHandle.IsColorPolar;
            m_dp_contextmenu_heatmap_config.IsEnabled = enableHeatmap;
            
            // An open heatmap window follows the new method immediately.
            if (_heatMapControl != null) { _heatMapControl.PolarMethod = PolarHandle.PolarizationMethod; }

            if (OnSettingsChanged != null) { OnSettingsChanged(); }            
        }
        /// <summary>
        /// Each polarization handler checks only its own item and applies the method; the next
        /// converted frame uses it, resizing the bitmaps when the output size changes.
        /// </summary>
        private void m_dp_contextmenu_polar_quad_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_quad.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_QUAD);

        }

        private void m_dp_contextmenu_polar_glare_reduction_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_glare_reduction.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_GLARE_REDUCTION);
        }
        private void m_dp_contextmenu_polar_stokes_grayscale_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_stokes_grayscale.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_STOKES_GRAYSCALE);
        }
        private void m_dp_contextmenu_polar_stokes_heatmap_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_stokes_heatmap.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_STOKES_HEATMAP);
        }

        private void m_dp_contextmenu_polar_dolp_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_dolp.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_DOLP);
        }

        private void m_dp_contextmenu_polar_aop_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_aop.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_AOP);
        }

        private void m_dp_contextmenu_polar_dolp_full_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_dolp_full.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_DOLP_FULL);
        }

        private void m_dp_contextmenu_polar_aop_full_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_aop_full.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_AOP_FULL);
        }

        private void m_dp_contextmenu_polar_off_Click(object sender, RoutedEventArgs e)
        {
            // Uncheck all submenus, then only manually check this one
            uncheckAllPolarizationMethods();
            m_dp_contextmenu_polar_off.IsChecked = true;

            SetPolarMethodAndContextControl(PolarizationMethod.POLAR_OFF);
        }

        // Set default polarization (none)
        private void uncheckAllPolarizationMethods()
        {
            // Clears every polarization item across both sensor types before the caller checks
            // one.
            m_dp_contextmenu_polar_off.IsChecked = false;

            // Polarized 8 mode
            m_dp_contextmenu_polar_quad.IsChecked = false;
            m_dp_contextmenu_polar_glare_reduction.IsChecked = false;
            m_dp_contextmenu_polar_dolp.IsChecked = false;
            m_dp_contextmenu_polar_aop.IsChecked = false;
            m_dp_contextmenu_polar_dolp_full.IsChecked = false;
            m_dp_contextmenu_polar_aop_full.IsChecked = false;

            // BayerRGPolarized8 mode
            m_dp_contextmenu_polar_stokes_grayscale.IsChecked = false;
            m_dp_contextmenu_polar_stokes_heatmap.IsChecked = false;
        }

        /// <summary>
        /// Reacts to the hold option: when stopped without a snapped frame the logo returns at
        /// once; otherwise the stored rotation is reapplied.
        /// </summary>
        private void m_dp_contextmenu_hold_Click(object sender, RoutedEventArgs e)
        {
            // check status changed, re-draw...                
            try
            {
                // Update ui settings record
                if (OnSettingsChanged != null) { OnSettingsChanged(); }
                // If the image is currently not drawing from the device, i.e. has stopped.
                // We need to manually stretch to fit and free up the UI.
                if (!_keepAlive && !_snappedLastImage)
                {
                    // Unchecking hold after a stop drops the frame from view and resets the
                    // overlays and rotation.
                    m_displayArea.Source = _logo;
                    StretchToFit();
                    PaintCrosshair(false);
                    rotateTransform.Angle = 0;
                    SetInferenceLabel(false, "");
                }
                else
                {
                    // With capture running or a snapped frame present, the stored rotation is
                    // reapplied.
                    rotateTransform.Angle = _rotationAngle;
                }
            }
            catch (Exception ex)
            {
                log.Error("Problem changing Hold Image status", ex);
            }
        }
        #endregion

        /// <summary>
        /// Empty text hides the overlay and keeps the last message; non-empty text shows it.
        /// </summary>
        internal void SetErrorTextMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                // Visibility is only set when it changes, sparing a notification on every
                // successful frame.
                if (ErrorTextVisibility != Visibility.Collapsed)
                {
                    ErrorTextVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                ErrorTextVisibility = Visibility.Visible;
                ErrorTextMessage = message;
            }
        }

        /// <summary>
        /// Resets rotation to 0° through the same steps as the 0° menu item.
        /// </summary>
        private void ResetRotationAngle()
        {
            uncheckAllRotations();
            m_dp_contextmenu_0.IsChecked = true;
            _angle = RotationAngle._0;
            SetRotationAngle(RotationAngle._0);
        }


        /// <summary>
        /// Each rotation handler checks only its own item, records the angle and applies it through
        /// SetRotationAngle, which also notifies settings listeners.
        /// </summary>
        private void m_dp_contextmenu_0_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_0.IsChecked = true;
            _angle = RotationAngle._0;
            SetRotationAngle(RotationAngle._0);
        }

        private void m_dp_contextmenu_90_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_90.IsChecked = true;
            _angle = RotationAngle._90;
            SetRotationAngle(RotationAngle._90);
        }

        private void m_dp_contextmenu_180_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_180.IsChecked = true;
            _angle = RotationAngle._180;
            SetRotationAngle(RotationAngle._180);
        }

        private void m_dp_contextmenu_270_Click(object sender, RoutedEventArgs e)
        {
            uncheckAllRotations();
            m_dp_contextmenu_270.IsChecked = true;
            _angle = RotationAngle._270;
            SetRotationAngle(RotationAngle._270);
        }

        // UnCheck all Rotation checkboxes
        private void uncheckAllRotations()
        {
            // Clears all four rotation items before the caller checks one.
            m_dp_contextmenu_0.IsChecked = false;
            m_dp_contextmenu_90.IsChecked = false;
            m_dp_contextmenu_180.IsChecked = false;
            m_dp_contextmenu_270.IsChecked = false;
        }

        // COMPATIBILITY METHOD WITH CAMERA THREAD

        internal void RegisterImageGrabbedEvent(WPFCameraCaptureThread.RawImageGrabbedEvent grabbedEvent)
        {
            // Not used in DXImageDrawingWindow
        }

        internal void UnRegisterImageGrabbedEvent(WPFCameraCaptureThread.RawImageGrabbedEvent grabbedEvent)
        {
            // Not used in DXImageDrawingWindow
        }

        /// <summary>
        /// Writes a notice level log entry using a specific log4net logger.
        /// </summary>
        /// <param name="log">The log you want to write to.</param>
        /// <param name="message">Message to write to log.</param>
        /// <param name="ex">Optional exception to associate.</param>
        public static void Notice(log4net.ILog log, object message, Exception ex = null)
        {
            // ILog has no shortcut for the Notice level, so the entry goes through the underlying
            // logger directly.
            log.Logger.Log(null, log4net.Core.Level.Notice, message, ex);
        }


        /// <summary>
        /// Opens the modal FPS dialog and, if the user changed anything, applies the throttle
        /// on/off state and its interval.
        /// </summary>
        private void LimitFPSMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_fpsControl == null)
            {
                InitializeFPSControlWindow();
            }

            // Reset before showing, so only changes made in this session are applied.
            _fpsControl.NewChangesMade = false;

            // Places the dialog a third of the way across the control with its bottom at the
            // control's vertical middle, e.g. control at (100, 200), size 900×600, dialog height
            // 150 gives left 400 and top 350.
            System.Windows.Point rootposition = PointToScreen(new Point(0, 0));
            _fpsControl.Left = rootposition.X + ActualWidth / 3;
            _fpsControl.Top = rootposition.Y - _fpsControl.Height + ActualHeight / 2;
            _fpsControl.ShowDialog();

            // Get data from control when new values are available
            if (_fpsControl.NewChangesMade)
            {
                _limitDisplayedFPS = _fpsControl.EnableFPSControl;
                _desiredDisplayedFPS = _fpsControl.DisplayedFPS;
                // Interval in milliseconds for the drawing worker, e.g. 20 fps gives 50 ms.
                _desiredFPSInterval = 1000.0f / _desiredDisplayedFPS;
            }
        }

        /// <summary>
        /// Creates the dialog once; closing only hides it, so it keeps its values.
        /// </summary>
        private void InitializeFPSControlWindow()
        {
            _fpsControl = new DisplayedFPSControl();
            _fpsControl.Closing += fpsControl_Closing;
            if (_cameraThread != null)
            {
                // Use the processed frame rate as the starting value for the displayed FPS.
                _fpsControl.DisplayedFPS = (float)_processedFrameRate.GetFrameRate();
            }
            // Throttling starts off until the user enables it in the dialog.
            _fpsControl.EnableFPSControl = false;
        }

        private void fpsControl_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;  // Don't close but hide
            _fpsControl.Hide();
        }

        /// <summary>
        /// Applies a colour chosen in the WinForms colour dialog to both crosshair lines.
        /// </summary>
        private void m_dp_contextmenu_crosshair_color_OnClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
            System.Windows.Forms.DialogResult result = colorDialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // Only red, green and blue are taken, so the brush is always fully opaque.
                _crosshairColor = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B));
                _horizontal.Stroke = _crosshairColor;
                _horizontal.Fill = _crosshairColor;
                _vertical.Stroke = _crosshairColor;
                _vertical.Fill = _crosshairColor;
            }
        }


        /// <summary>
        /// Opens the modal crosshair dialog with the current values and, when confirmed, applies
        /// them, repaints and saves.
        /// </summary>
        private void m_dp_contextmenu_crosshair_config_OnClick(object sender, RoutedEventArgs e)
        {
            _crosshairControl = new CrosshairControl(
                _crosshairLineLength, _crosshairStrokeThickness, _crosshairOffsetX, _crosshairOffsetY);

            // ShowDialog returns true only for a confirmed dialog.
            if (_crosshairControl.ShowDialog().Value)
            {
                _crosshairOffsetX = _crosshairControl.OffsetX;
                _crosshairOffsetY = _crosshairControl.OffsetY;
                _crosshairLineLength = _crosshairControl.LineLength;
                _crosshairStrokeThickness = _crosshairControl.StrokeThickness;

                PaintCrosshair(_drawCrosshair);
                SaveSettings();
            }
        }


        /// <summary>
        /// Opens one modeless heatmap window at a time; its values are collected when it closes.
        /// </summary>
        private void m_dp_contextmenu_heatmap_config_OnClick(object sender, RoutedEventArgs e)
        {
            if (_heatMapControl == null)
            {
                _heatMapControl = new HeatmapControl(
                    _heatMapLowerColor, _heatMapUpperColor,
                    _heatMapLowerROI, _heatMapUpperROI,
                    PolarHandle.PolarizationMethod);
                _heatMapControl.Closed += OnHeatmapClosed;
                _heatMapControl.Show();
            }
        }

        /// <summary>
        /// Copies the colour and range values from the closing window, saves them, and clears the
        /// reference so the next click opens a new window.
        /// </summary>
        private void OnHeatmapClosed(object sender, EventArgs e)
        {
            _heatMapLowerColor = _heatMapControl.LowerColor;
            _heatMapUpperColor = _heatMapControl.UpperColor;
            _heatMapLowerROI = _heatMapControl.LowerROI;
            _heatMapUpperROI = _heatMapControl.UpperROI;

            SaveSettings();
            _heatMapControl = null;
        }

        /// <summary>
        /// Opens a modeless inference settings window seeded with the current values; its apply
        /// event commits them.
        /// </summary>
        private void m_dp_contextmenu_inference_config_OnClick(object sender, RoutedEventArgs e)
        {
            _inferenceControl = new InferenceControl(
                _inferenceLabelFilePath,
                _inferenceLabelMinConfidence,
                _inferenceLabelFontFamily,
                _inferenceLabelFontSize,
                _inferenceLabelFontColor);
            _inferenceControl.Closed += OnInferenceClosed;
            _inferenceControl.NotifyInferenceAppliedEvent += InferenceApplyClicked;
            _inferenceControl.Show();
        }

        private void OnInferenceClosed(object sender, EventArgs e)
        {
            _inferenceControl = null;
        }

        /// <summary>
        /// Copies the applied values, reloads the label file and saves settings.
        /// </summary>
        private void InferenceApplyClicked()
        {
            if (_inferenceControl != null)
            {
                _inferenceLabelFilePath = _inferenceControl.InferenceLabelFilePath;
                _inferenceLabelMinConfidence = _inferenceControl.InferenceMinConfidence;
                _inferenceLabelFontFamily = _inferenceControl.InferenceFontFamily;
                _inferenceLabelFontSize = _inferenceControl.InferenceFontSize;
                _inferenceLabelFontColor = _inferenceControl.InferenceFontColor;

                LoadInferenceLabelFile();
                SaveSettings();
            }
        }

        /// <summary>
        /// Rebuilds the id-to-class map from a text file, one class per line, numbered from 0; an
        /// empty path leaves the map empty.
        /// </summary>
        private void LoadInferenceLabelFile()
        {
            _inferenceLabelMap.Clear();
            // The map is cleared first, so an empty path or a failed read leaves no stale classes
            // from an earlier file.
            if (_inferenceLabelFilePath.Length == 0)
            {
                return;
            }

            // Load label class file
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(_inferenceLabelFilePath);
                uint id = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Line n maps to id n, e.g. the third line becomes class 2.
                    _inferenceLabelMap.Add(id, line);
                    id++;
                }
            }
            catch (Exception e)
            {
                // A read error shows a warning and keeps the lines read before the failure.
                MessageBox.Show("Unable to load inference label control from file: " + _inferenceLabelFilePath + "\n\nException:\n" + e.Message, "Inference Label Control", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Opens the modal loupe dialog and, when confirmed, resizes the loupe rectangle, updates
        /// its ratio and saves.
        /// </summary>
        private void m_dp_contextmenu_loupe_config_OnClick(object sender, RoutedEventArgs e)
        {
            _loupeControl = new LoupeControl(_loupeWindowWidth, _loupeWindowHeight, _loupeAspectRatio);

            if (_loupeControl.ShowDialog().Value)
            {
                _loupeWindowHeight = _loupeControl.LoupeHeight;
                _loupeWindowWidth = _loupeControl.LoupeWidth;
                _loupeAspectRatio = _loupeControl.LoupeAspectRatio;

                LoupeRectangle.Height = _loupeWindowHeight;
                LoupeRectangle.Width = _loupeWindowWidth;

                SaveSettings();
            }
        }

        #region Crosshair
        /// <summary>
        /// Crosshair defaults until ApplySettings loads stored values; line length is a percentage
        /// of the viewbox and 100 means full span.
        /// </summary>
        private SolidColorBrush _crosshairColor = Brushes.Red;
        private int _crosshairOffsetX = 0;
        private int _crosshairOffsetY = 0;
        private uint _crosshairLineLength = 100;
        private uint _crosshairStrokeThickness = 4;
        #endregion

        #region Heatmap
        /// <summary>
        /// Heatmap defaults until ApplySettings loads stored values.
        /// </summary>
        private uint _heatMapLowerColor = 1;
        private uint _heatMapUpperColor = 7;
        private uint _heatMapLowerROI = 0;
        private uint _heatMapUpperROI = 100;
        #endregion

        #region InferenceLabel
        private string _inferenceLabelFilePath = "";
        /// <summary>
        /// Minimum confidence in percent before a class name is shown.
        /// </summary>
        private double _inferenceLabelMinConfidence = 90;
        private double _inferenceLabelFontSize = 20;
        private System.Windows.Media.FontFamily _inferenceLabelFontFamily = new System.Windows.Media.FontFamily("Century Gothic");
        private System.Windows.Media.Brush _inferenceLabelFontColor = Brushes.White;
        /// <summary>
        /// Class names by id, filled from the label file.
        /// </summary>
        private Dictionary<long, string> _inferenceLabelMap = new Dictionary<long, string>();
        #endregion

        #region Loupe
        /// <summary>
        /// Loupe defaults: the rectangle size and the fraction of it that the brush samples.
        /// </summary>
        private double _loupeAspectRatio = 0.3;
        private double _loupeWindowWidth = 400;
        private double _loupeWindowHeight = 400;
        #endregion

        /// <summary>
        /// Loads this control's options from the persistent settings and sizes the loupe; the label
        /// file is reloaded from the stored path.
        /// </summary>
        public void ApplySettings(PersistentSettings settings)
        {
            // While set, SaveSettings does nothing, so a save triggered during loading can't write
            // half-applied values.
            _applyingSettings = true;
            _crosshairOffsetX = settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX;
            _crosshairOffsetY = settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetY;
            _crosshairLineLength = settings.ImageDrawingWindowPersistentSettings.CrosshairLineLength;
            _crosshairStrokeThickness = settings.ImageDrawingWindowPersistentSettings.CrosshairStrokeThickness;
            _loupeWindowHeight = settings.ImageDrawingWindowPersistentSettings.LoupeHeight;
            _loupeWindowWidth = settings.ImageDrawingWindowPersistentSettings.LoupeWidth;
            _loupeAspectRatio = settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio;
            LoupeRectangle.Width = _loupeWindowWidth;
            LoupeRectangle.Height = _loupeWindowHeight;
            _heatMapLowerColor = settings.ImageDrawingWindowPersistentSettings.HeatmapLowerColor;
            _heatMapUpperColor = settings.ImageDrawingWindowPersistentSettings.HeatmapUpperColor;
            _heatMapLowerROI = settings.ImageDrawingWindowPersistentSettings.HeatmapLowerROI;
            _heatMapUpperROI = settings.ImageDrawingWindowPersistentSettings.HeatmapUpperROI;
            _inferenceLabelEnable = settings.ImageDrawingWindowPersistentSettings.InferenceLabelEnable;
            _inferenceLabelFilePath = settings.ImageDrawingWindowPersistentSettings.InferenceLabelFilePath;
            _inferenceLabelMinConfidence = settings.ImageDrawingWindowPersistentSettings.InferenceLabelMinConfidence;
            _inferenceLabelFontSize = settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontSize;
            // Colour and font are stored as strings; they round-trip with the ToString calls in
            // FetchSettings.
            _inferenceLabelFontColor = (SolidColorBrush)new BrushConverter().ConvertFromString(settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor);
            _inferenceLabelFontFamily = new System.Windows.Media.FontFamily(settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontFamily);

            LoadInferenceLabelFile();
            _saveImageAsDisplayed = settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed;
            _applyingSettings = false;
        }

        /// <summary>
        /// Writes this control's options into the settings object without saving it.
        /// </summary>
        public void FetchSettings(PersistentSettings settings)
        {
            settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetX = _crosshairOffsetX;
            settings.ImageDrawingWindowPersistentSettings.CrosshairOffsetY = _crosshairOffsetY;
            settings.ImageDrawingWindowPersistentSettings.CrosshairLineLength = _crosshairLineLength;
            settings.ImageDrawingWindowPersistentSettings.CrosshairStrokeThickness = _crosshairStrokeThickness;
            settings.ImageDrawingWindowPersistentSettings.LoupeHeight = _loupeWindowHeight;
            settings.ImageDrawingWindowPersistentSettings.LoupeWidth = _loupeWindowWidth;
            settings.ImageDrawingWindowPersistentSettings.LoupeZoomRatio = _loupeAspectRatio;
            settings.ImageDrawingWindowPersistentSettings.HeatmapLowerColor = _heatMapLowerColor;
            settings.ImageDrawingWindowPersistentSettings.HeatmapUpperColor = _heatMapUpperColor;
            settings.ImageDrawingWindowPersistentSettings.HeatmapLowerROI = _heatMapLowerROI;
            settings.ImageDrawingWindowPersistentSettings.HeatmapUpperROI = _heatMapUpperROI;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelEnable = _inferenceLabelEnable;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFilePath = _inferenceLabelFilePath;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelMinConfidence = _inferenceLabelMinConfidence;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontSize = _inferenceLabelFontSize;
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontColor = _inferenceLabelFontColor.ToString();
            settings.ImageDrawingWindowPersistentSettings.InferenceLabelFontFamily = _inferenceLabelFontFamily.ToString();
            settings.ImageDrawingWindowPersistentSettings.SaveImageAsDisplayed = _saveImageAsDisplayed;
        }

        // Common Save settings method for slowly changed or runtime settings
        bool _applyingSettings = false;
        /// <summary>
        /// Reloads the stored settings, overwrites this control's part and writes them back;
        /// skipped while ApplySettings is running.
        /// </summary>
        public void SaveSettings()
        {
            if (_applyingSettings)
            {
                return;
            }

            _settings.LoadPersistentSettings();
            FetchSettings(_settings);
            _settings.SavePersistentSettings();
        }

        /// <summary>
        /// These caption setters also notify settings listeners, so they fire whenever the
        /// pixel-format callback relabels the polarization menu.
        /// </summary>
        public string QuarterDOLPTitle
        {
            get { return _quarterDOLPTitle; }
            set { _quarterDOLPTitle = value; NotifyPropertyChanged("QuarterDOLPTitle"); if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        public string QuarterAOPTitle
        {
            get { return _quarterAOPTitle; }
            set { _quarterAOPTitle = value; NotifyPropertyChanged("QuarterAOPTitle"); if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        public string FullDOLPTitle
        {
            get { return _fullDOLPTitle; }
            set { _fullDOLPTitle = value; NotifyPropertyChanged("FullDOLPTitle"); if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        public string FullAOPTitle
        {
            get { return _fullAOPTitle; }
            set { _fullAOPTitle = value; NotifyPropertyChanged("FullAOPTitle"); if (OnSettingsChanged != null) { OnSettingsChanged(); }
            }
        }

        /// <summary>
        /// The same helper instance for the whole lifetime of the control.
        /// </summary>
        public Polarization PolarHandle
        {
            get { return _polarHandle; }
        }

    }
}
