/*
 * Dialog that edits four crosshair values. The constructor seeds the properties, with the window
 * itself as DataContext, and each text change enables OK only while all four boxes parse. OK
 * parses the boxes again into the properties and closes with DialogResult true; Cancel closes with
 * DialogResult false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Modal editor for the crosshair: line length in percent of the view (100 spans it fully),
    /// stroke thickness, and the X/Y offset of the centre in view units.
    /// </summary>
    public partial class CrosshairControl : Window, INotifyPropertyChanged
    {
        private uint _lineLength;
        private uint _strokeThickness;
        private int _offsetX;
        private int _offsetY;

        public CrosshairControl(uint lineLength, uint strokeThickness, int offsetX, int offsetY)
        {
            InitializeComponent();
            // DataContext is set before the properties are assigned, so the change notifications
            // raised below reach bindings on this window.
            this.DataContext = this;

            LineLength = lineLength;
            StrokeThickness = strokeThickness;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public uint LineLength
        {
            get { return _lineLength; }
            set
            {
                _lineLength = value;
                NotifyPropertyChanged("LineLength");
            }
        }

        public uint StrokeThickness
        {
            get { return _strokeThickness; }
            set
            {
                _strokeThickness = value;
                NotifyPropertyChanged("StrokeThickness");
            }
        }

        public int OffsetX
        {
            get { return _offsetX; }
            set
            {
                _offsetX = value;
                NotifyPropertyChanged("OffsetX");
            }
        }

        public int OffsetY
        {
            get { return _offsetY; }
            set
            {
                _offsetY = value;
                NotifyPropertyChanged("OffsetY");
            }
        }

        /// <summary>
        /// Length and thickness must parse as unsigned and the offsets as signed integers.
        /// </summary>
        private bool IsTextAllowed()
        {
            uint length, thickness;
            int x, y;
            bool pass = true;

            // &= instead of && parses every box; the result is true only when all four pass, and
            // uint rejects negatives, so -1 as a length disables OK while -1 as an offset is
            // accepted.
            pass &= uint.TryParse(m_txt_lineLength.Text, out length);
            pass &= uint.TryParse(m_txt_strokeThickness.Text, out thickness);
            pass &= int.TryParse(m_txt_offsetX.Text, out x);
            pass &= int.TryParse(m_txt_offsetY.Text, out y);

            return pass;
        }

        private void txtChanged(object sender, TextChangedEventArgs e)
        {
            // The handler also runs while InitializeComponent builds the boxes, before OK exists.
            if (btn_ok != null)
            {
                btn_ok.IsEnabled = IsTextAllowed();
            }
        }

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on every set, even when the value does not change.
        /// </summary>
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
            // These Parse calls use the same rules as the TryParse checks that enable OK, so they
            // get text that has already passed.
            LineLength = uint.Parse(m_txt_lineLength.Text);
            StrokeThickness = uint.Parse(m_txt_strokeThickness.Text);
            OffsetX = int.Parse(m_txt_offsetX.Text);
            OffsetY = int.Parse(m_txt_offsetY.Text);

            // Tells the ShowDialog caller to read the four properties.
            this.DialogResult = true;
            this.Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works for a window opened with ShowDialog and throws
            // otherwise.
            this.DialogResult = false;
            this.Close();
        }
    }
}
