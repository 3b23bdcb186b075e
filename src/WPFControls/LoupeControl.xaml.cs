/*
 * Shows a dialog for editing the loupe width, height and aspect ratio, with the window as its own
 * binding source. Every text change re-checks that all three boxes parse as numbers and enables OK
 * only if they do. OK parses the boxes into the properties and closes with DialogResult true.
 * Cancel closes with DialogResult false, so the caller should read the properties only after a
 * true result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    public partial class LoupeControl : Window, INotifyPropertyChanged
    {
        private double _loupeHeight;
        private double _loupeWidth;
        private double _loupeAspectRatio;

        /// <summary>
        /// Values go through the setters, so each raises PropertyChanged and the bound controls
        /// show them.
        /// </summary>
        public LoupeControl(double width, double height, double aspectRatio)
        {
            InitializeComponent();
            this.DataContext = this;

            LoupeWidth = width;
            LoupeHeight = height;
            LoupeAspectRatio = aspectRatio;
        }

        public double LoupeHeight
        {
            get
            {
                return _loupeHeight;
            }
            set
            {
                _loupeHeight = value;
                NotifyPropertyChanged("LoupeHeight");
            }
        }

        public double LoupeWidth
        {
            get
            {
                return _loupeWidth;
            }
            set
            {
                _loupeWidth = value;
                NotifyPropertyChanged("LoupeWidth");
            }
        }

        public double LoupeAspectRatio
        {
            get
            {
                return _loupeAspectRatio;
            }
            set
            {
                _loupeAspectRatio = value;
                NotifyPropertyChanged("LoupeAspectRatio");
            }
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp;, so all three boxes are always parsed. Only the
        /// combined result is used, and the parsed numbers are thrown away. With the current
        /// culture, "1.5" passes and an empty box fails.
        /// </summary>
        private bool IsTextAllowed()
        {
            double x, y, res;
            bool pass = true;

            pass &= double.TryParse(m_txt_loupeWidth.Text, out x);
            pass &= double.TryParse(m_txt_loupeHeight.Text, out y);
            pass &= double.TryParse(m_txt_loupeAspectRatio.Text, out res);

            return pass;
        }

        /// <summary>
        /// Applies the same check as the OK button, for callers that ask before closing.
        /// </summary>
        public bool CanClose
        {
            get { return IsTextAllowed(); }
        }

        private void txtChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on each text change, so OK tracks the current contents of all three boxes.
            btn_ok.IsEnabled = IsTextAllowed();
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
            // OK is only enabled after these three texts last passed IsTextAllowed, so Parse sees
            // the same text that TryParse accepted.
            LoupeHeight = double.Parse(m_txt_loupeHeight.Text);
            LoupeWidth = double.Parse(m_txt_loupeWidth.Text);
            LoupeAspectRatio = double.Parse(m_txt_loupeAspectRatio.Text);

            // In WPF, setting DialogResult requires that the window was opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
