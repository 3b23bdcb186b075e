using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Modal dialog that limits the displayed frame rate: an enable check box and the rate in
    /// frames per second. The owner shows it again and again with ShowDialog, hiding it instead
    /// of closing it, and reads the values when NewChangesMade is set.
    /// </summary>
    public partial class DisplayedFPSControl : Window
    {
        private bool _enableFPSControl;
        private float _displayedFPS = 30.0f;

        public DisplayedFPSControl()
        {
            InitializeComponent();
            // Each time the dialog is shown, the boxes show the current values, so edits left by
            // a cancelled visit are dropped.
            IsVisibleChanged += OnIsVisibleChanged;
            LoadValues();
        }

        /// <summary>
        /// Set by OK. The owner clears it before each ShowDialog.
        /// </summary>
        public bool NewChangesMade { get; set; }

        public bool EnableFPSControl
        {
            get { return _enableFPSControl; }
            set
            {
                _enableFPSControl = value;
                LoadValues();
            }
        }

        public float DisplayedFPS
        {
            get { return _displayedFPS; }
            set
            {
                _displayedFPS = value;
                LoadValues();
            }
        }

        private void LoadValues()
        {
            m_chk_enable.IsChecked = _enableFPSControl;
            m_txt_fps.Text = _displayedFPS.ToString("0.##", CultureInfo.CurrentCulture);
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                LoadValues();
            }
        }

        /// <summary>
        /// The rate must be a number above 0, since the owner divides by it.
        /// </summary>
        private bool TryGetFPS(out float fps)
        {
            return float.TryParse(m_txt_fps.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out fps) && fps > 0 && !float.IsInfinity(fps);
        }

        private void txtChanged(object sender, TextChangedEventArgs e)
        {
            if (btn_ok != null)
            {
                float fps;
                btn_ok.IsEnabled = TryGetFPS(out fps);
            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            float fps;
            if (!TryGetFPS(out fps))
            {
                return;
            }

            _displayedFPS = fps;
            _enableFPSControl = m_chk_enable.IsChecked == true;
            NewChangesMade = true;
            // The owner cancels Closing and hides the window, which ends ShowDialog.
            this.Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
