/*
 * Lets the user pick a gradient's two end colours from a fixed palette and a lower and upper ROI
 * percentage, with a live preview of the gradient. The constructor stores the incoming values,
 * binds the window to itself, fills both combo boxes from the palette names and paints the
 * preview. Colour changes repaint the preview, and ROI text edits enable OK only while both boxes
 * hold a valid range. OK copies the selections and parsed text into the fields before closing,
 * while Cancel closes without touching them. The ROI and polarization setters raise
 * PropertyChanged so the bound controls refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Modeless editor for the polarization heatmap: the gradient's lower and upper colour
    /// (indices into a fixed palette, defaults 1 and 7) and the ROI range in percent (0-100).
    /// The values are read by the owner when the window closes; Cancel keeps the values it was
    /// opened with.
    /// </summary>
    public partial class HeatmapControl : Window, INotifyPropertyChanged
    {
        // Palette order: index 1 (blue) to index 7 (red) is the default gradient.
        private static readonly string[] _colorNames = { "Black", "Blue", "Cyan", "Green", "Yellow", "Orange", "Magenta", "Red", "White" };
        /// <summary>
        /// Parallel to _colorNames: a combo box SelectedIndex picks both the shown name and the
        /// brush colour, e.g. index 3 gives "Green" and Colors.Green.
        /// </summary>
        private static readonly Color[] _colors = { Colors.Black, Colors.Blue, Colors.Cyan, Colors.Green, Colors.Yellow, Colors.Orange, Colors.Magenta, Colors.Red, Colors.White };

        private uint _lowerColor;
        private uint _upperColor;
        private uint _lowerROI;
        private uint _upperROI;
        private PolarizationMethod _polarMethod;

        public HeatmapControl(uint lowerColor, uint upperColor, uint lowerROI, uint upperROI, PolarizationMethod method)
        {
            InitializeComponent();
            // The XAML bindings resolve against this window's own properties, such as LowerROI,
            // UpperROI and PolarMethodText.
            this.DataContext = this;

            _lowerColor = lowerColor;
            _upperColor = upperColor;
            // Set through the private setters rather than the fields, so the bound ROI text boxes
            // are notified of the initial values.
            LowerROI = lowerROI;
            UpperROI = upperROI;
            PolarMethod = method;

            m_cb_lowerColor.ItemsSource = _colorNames;
            m_cb_upperColor.ItemsSource = _colorNames;
            // Out-of-palette indices show as no selection and leave the stored value unchanged.
            m_cb_lowerColor.SelectedIndex = lowerColor < _colors.Length ? (int)lowerColor : -1;
            m_cb_upperColor.SelectedIndex = upperColor < _colors.Length ? (int)upperColor : -1;
            // Paints the preview for the initial selection; if either index was out of palette it
            // returns early and no gradient is drawn.
            UpdateGradient();
        }

        public uint LowerColor
        {
            get { return _lowerColor; }
        }

        public uint UpperColor
        {
            get { return _upperColor; }
        }

        public uint LowerROI
        {
            get { return _lowerROI; }
            private set
            {
                _lowerROI = value;
                NotifyPropertyChanged("LowerROI");
            }
        }

        public uint UpperROI
        {
            get { return _upperROI; }
            private set
            {
                _upperROI = value;
                NotifyPropertyChanged("UpperROI");
            }
        }

        /// <summary>
        /// The polarization view the heatmap applies to; the owner updates it while the window is
        /// open.
        /// </summary>
        public PolarizationMethod PolarMethod
        {
            set
            {
                _polarMethod = value;
                // PolarMethod has no getter, so the change is announced under PolarMethodText, the
                // name the label reads, and that getter re-derives the text.
                NotifyPropertyChanged("PolarMethodText");
            }
        }

        public string PolarMethodText
        {
            get
            {
                switch (_polarMethod)
                {
                    case PolarizationMethod.POLAR_DOLP:
                        return "Heatmap (DoLP)";
                    case PolarizationMethod.POLAR_AOP:
                        return "Heatmap (AoP)";
                    case PolarizationMethod.POLAR_DOLP_FULL:
                        return "Full Resolution Heatmap (DoLP)";
                    case PolarizationMethod.POLAR_AOP_FULL:
                        return "Full Resolution Heatmap (AoP)";
                    case PolarizationMethod.POLAR_STOKES_HEATMAP:
                        return "Stokes (Heatmap)";
                    case PolarizationMethod.POLAR_STOKES_GRAYSCALE:
                        return "Stokes (Grayscale)";
                    case PolarizationMethod.POLAR_GLARE_REDUCTION:
                        return "Glare Reduction";
                    case PolarizationMethod.POLAR_QUAD:
                        return "Quad";
                    default:
                        // Any method value not listed above is shown as "Off".
                        return "Off";
                }
            }
        }

        /// <summary>
        /// Both ROI boxes must parse as unsigned percentages up to 100, lower not above upper.
        /// </summary>
        private bool IsTextAllowed()
        {
            uint lower, upper;
            bool pass = true;

            // The non-short-circuit &= makes both TryParse calls run; empty, negative or
            // non-numeric text fails the parse.
            pass &= uint.TryParse(m_txt_lowerROI.Text, out lower);
            pass &= uint.TryParse(m_txt_upperROI.Text, out upper);

            // Since lower <= upper <= 100, lower is bounded too: "20" and "80" pass, "80" and "20"
            // fail, "0" and "101" fail.
            return pass && upper <= 100 && lower <= upper;
        }

        private void txtChanged(object sender, TextChangedEventArgs e)
        {
            // Skips calls that arrive before btn_ok has been assigned.
            if (btn_ok != null)
            {
                btn_ok.IsEnabled = IsTextAllowed();
            }
        }

        private void colorChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateGradient();
        }

        private void UpdateGradient()
        {
            // Returns without repainting when the rectangle is not yet assigned or either combo
            // box has no selection.
            if (m_rect_gradient == null || m_cb_lowerColor.SelectedIndex < 0 || m_cb_upperColor.SelectedIndex < 0)
            {
                return;
            }

            // Angle 0.0 runs the gradient horizontally, the lower colour at the start and the
            // upper colour at the end.
            m_rect_gradient.Fill = new LinearGradientBrush(_colors[m_cb_lowerColor.SelectedIndex], _colors[m_cb_upperColor.SelectedIndex], 0.0);
        }

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion //INotifyPropertyChanged members

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // A combo box left with no selection (-1) keeps the colour index the window was opened
            // with.
            if (m_cb_lowerColor.SelectedIndex >= 0) { _lowerColor = (uint)m_cb_lowerColor.SelectedIndex; }
            if (m_cb_upperColor.SelectedIndex >= 0) { _upperColor = (uint)m_cb_upperColor.SelectedIndex; }
            // uint.Parse throws on text IsTextAllowed would reject, so this depends on OK being
            // enabled only after both boxes passed that check.
            LowerROI = uint.Parse(m_txt_lowerROI.Text);
            UpperROI = uint.Parse(m_txt_upperROI.Text);

            // The owner reads the four values in its Closed handler.
            this.Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
