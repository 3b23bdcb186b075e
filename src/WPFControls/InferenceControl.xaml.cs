/*
 * Shows a settings window for the inference overlay: label file path, minimum confidence, and font
 * family, size and color. The constructor fills each field and its control from the values passed
 * in. The event handlers write user edits back through the internal properties, whose setters
 * raise SettingsChanged when a value differs. The apply button raises NotifyInferenceAppliedEvent
 * while SettingsChanged still holds its current value, then clears it, so listeners can read the
 * internal getters at that point. The converter turns a Color into a brush for one-way bindings.
 */
using System.ComponentModel;
using System.Windows;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;
using System;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Casts the bound value straight to Color, so a value of any other type throws
    /// InvalidCastException.
    /// </summary>
    [ValueConversion(typeof(Color), typeof(Brush))]
    public class ColorToSolidColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new SolidColorBrush((Color)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only, so any binding that uses this converter must not write
            // back.
            throw new NotSupportedException();
        }
    }

    public partial class InferenceControl : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and reused by every Browse click.
        /// </summary>
        Microsoft.Win32.OpenFileDialog _openInferenceLabelDialog;

        private string _inferenceLabelFilePath;
        private double _inferenceMinConfidence;
        private double _inferenceFontSize;
        private System.Windows.Media.FontFamily _inferenceFontFamily;
        private System.Windows.Media.Brush _inferenceFontColor;
        
        /// <summary>
        /// Holds the preset sizes plus any custom size, which is inserted at index 0.
        /// </summary>
        public ObservableCollection<double> FontSizes { get; private set; }
        /// <summary>
        /// Holds the deferred query from GetColors, so each enumeration runs the reflection again
        /// and builds new pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, Color>> NamedColors { get; private set; }

        private bool _settingsChanged;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool SettingsChanged
        {
            get { return _settingsChanged; }
            set
            {
                _settingsChanged = value;
                NotifyPropertyChanged("SettingsChanged");
            }
        }

        public event NotifyInferenceAppliedDelegate NotifyInferenceAppliedEvent;

        internal InferenceControl(string labelPath, double minConfidence, FontFamily fontFamily, double fontSize, System.Windows.Media.Brush fontColor)
        {
            InitializeComponent();

            DataContext = this;
            _openInferenceLabelDialog = new OpenFileDialog();
            _inferenceLabelFilePath = labelPath;
            txt_fileName.Text = _inferenceLabelFilePath;
            _inferenceMinConfidence = minConfidence;
            txt_minConfidence.Text = _inferenceMinConfidence.ToString();
            _inferenceFontFamily = fontFamily;
            fontFamilyComboBox.SelectedValue = _inferenceFontFamily;

            FontSizes = new ObservableCollection<double>() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            NotifyPropertyChanged("FontSizes");
            // A size that is not a preset, such as 13, is put first so the combo box can select
            // it. A preset such as 12 is left where it is.
            if (!FontSizes.Contains(fontSize))
            {
                FontSizes.Insert(0, fontSize);
            }
            _inferenceFontSize = fontSize;
            fontSizeComboBox.SelectedValue = _inferenceFontSize;

            NamedColors = GetColors();
            NotifyPropertyChanged("NamedColors");
            _inferenceFontColor = fontColor;
            // The brush must be a SolidColorBrush whose Color equals one of the named colors.
            // Otherwise the cast or First() throws. When several names share a color value, the
            // first match in the sequence is chosen.
            fontColorComboBox.SelectedValue = NamedColors.Where(x => x.Value == ((System.Windows.Media.SolidColorBrush)fontColor).Color).First();

            // Cleared last because setting the controls above can fire change handlers, which may
            // set the flag.
            SettingsChanged = false;
        }

        //this is pretty ugly, but works without IValueConverters
        internal string InferenceLabelFilePath
        {
            get { return _inferenceLabelFilePath; }
            set
            {
                // Only sets the flag when the path differs and never clears it. Only the
                // constructor and the apply handler reset it.
                if (value != _inferenceLabelFilePath) SettingsChanged = true;
                _inferenceLabelFilePath = value;
            }
        }
        internal double InferenceMinConfidence
        {
            get { return _inferenceMinConfidence; }
            set
            {
                if (value != _inferenceMinConfidence) SettingsChanged = true;
                _inferenceMinConfidence = value;
            }
        }
        internal double InferenceFontSize
        {
            get { return _inferenceFontSize; }
            set
            {
                if (value != _inferenceFontSize) SettingsChanged = true;
                _inferenceFontSize = value;
            }
        }
        internal FontFamily InferenceFontFamily
        {
            get { return _inferenceFontFamily; }
            set
            {
                if (value != _inferenceFontFamily) SettingsChanged = true;
                _inferenceFontFamily = value;
            }
        }
        internal System.Windows.Media.Brush InferenceFontColor
        {
            get { return _inferenceFontColor; }
            set
            {
                if (value != _inferenceFontColor) SettingsChanged = true;
                _inferenceFontColor = value;
            }
        }

        /// <summary>
        /// Reads the public static properties of Colors, keeps those of type Color, and pairs each
        /// name with its value. GetValue(null, null) is used because the properties are static and
        /// take no index.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Color>> GetColors()
        {
            return typeof(Colors).GetProperties().
                Where(prop => typeof(Color).IsAssignableFrom(prop.PropertyType)).
                Select(prop => new KeyValuePair<string, Color>(prop.Name, (Color)prop.GetValue(null, null)));
        }

        private void btn_Browse_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog keeps the current path.
            if (_openInferenceLabelDialog.ShowDialog() != true) return;
            // Writing the text box below fires TextChanged, which sets the same path again and so
            // leaves the flag as it is.
            InferenceLabelFilePath = _openInferenceLabelDialog.FileName;
            txt_fileName.Text = _inferenceLabelFilePath;
        }

        private void txt_fileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, so each partial path is stored and can mark settings as
            // changed.
            InferenceLabelFilePath = txt_fileName.Text;
        }

        private void txt_minConfidence_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saves the last good value so a failed parse can put it back.
            double prevMinConfidence = _inferenceMinConfidence;
            try
            {
                InferenceMinConfidence = Convert.ToDouble(txt_minConfidence.Text);
            }
            catch (Exception)
            {
                // Setting the text fires this handler again with a parsable value. Clearing the
                // box therefore snaps it back to the old number.
                txt_minConfidence.Text = prevMinConfidence.ToString();
            }
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void fontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the user selects an available font size
            if (fontSizeComboBox.SelectedValue != null)
            {
                // Selected values come from FontSizes, so they unbox as double.
                InferenceFontSize = (double)fontSizeComboBox.SelectedValue;
            }
        }

        /// <summary>
        /// Handles a typed size that the combo box did not match. Unparsable text changes nothing.
        /// A new size, such as 15, is inserted first and selected, which also fires
        /// SelectionChanged. A typed preset, such as "14", only updates the property.
        /// </summary>
        private void fontSizeComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // If the user has typed their own font size into the box
            if (fontSizeComboBox.SelectedValue == null)
            {
                // Try to parse the font size into a double
                double fontSize;
                if (!double.TryParse(fontSizeComboBox.Text, out fontSize))
                {
                    return;
                }

                if (!FontSizes.Contains(fontSize))
                {
                    FontSizes.Insert(0, fontSize);

                    fontSizeComboBox.SelectedValue = fontSize;
                }
                InferenceFontSize = fontSize;
            }
        }

        private void fontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the user selects an available font family
            if (fontFamilyComboBox.SelectedValue != null)
            {
                InferenceFontFamily = (FontFamily)fontFamilyComboBox.SelectedValue;
            }
        }

        private void fontColorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the user selects an available font color
            if (fontColorComboBox.SelectedItem != null)
            {
                // Items come from NamedColors, so each item is a name-and-color pair.
                KeyValuePair<string, Color> kvp = (KeyValuePair<string, Color>)fontColorComboBox.SelectedItem;
                // A new brush is built on every selection, so the setter always receives a
                // different object.
                InferenceFontColor = new SolidColorBrush(kvp.Value);
            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Listeners run before the flag is cleared, so they still see SettingsChanged as it
            // was.
            NotifyInferenceApplied();
            SettingsChanged = false;
        }

        public void NotifyInferenceApplied()
        {
            if (NotifyInferenceAppliedEvent != null)
            {
                NotifyInferenceAppliedEvent();
            }
        }

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no one has subscribed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
