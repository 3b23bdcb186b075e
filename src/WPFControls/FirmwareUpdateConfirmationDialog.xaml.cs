/*
 * The dialog fills its read-only boxes from the DeviceInformation it is given, then waits for a
 * path in the file box, typed or filled by Browse. Every change to that box turns the Update
 * button on or off by checking that the trimmed path names an existing file. Update checks again,
 * stores the trimmed path and closes; the caller reads Cancelled and FilePath once the dialog has
 * closed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Shows the device about to be updated and lets the user pick the firmware file. Cancelled
    /// stays true unless the user confirms with an existing file; closing the window cancels.
    /// </summary>
    internal partial class FirmwareUpdateConfirmationDialog : Window
    {
        private bool _cancelled = true;
        private string _filePath = "";

        public FirmwareUpdateConfirmationDialog(DeviceInformation info)
        {
            InitializeComponent();

            // A null info leaves the boxes empty and the title as set in the markup.
            if (info != null)
            {
                m_txt_model.Text = info.DeviceModelName;
                m_txt_deviceID.Text = info.DeviceID;
                m_txt_firmwareVersion.Text = info.DeviceFirmwareVersion;
                // The display name is preferred, and the model name is used when it is null or
                // empty.
                Title = String.Format("Firmware Update - {0}", string.IsNullOrEmpty(info.DeviceDisplayName) ? info.DeviceModelName : info.DeviceDisplayName);
            }
        }

        public bool Cancelled
        {
            get { return _cancelled; }
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        private void OnButtonBrowseClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Title = "Select Firmware File";
            fileDialog.Filter = "Firmware files (*.bin)|*.bin|All files (*.*)|*.*";
            // The picker refuses names of files that do not exist, so Browse can only fill in an
            // existing path.
            fileDialog.CheckFileExists = true;
            if (fileDialog.ShowDialog(this) == true)
            {
                // Setting Text raises TextChanged, so choosing a file also enables Update.
                m_txt_filePath.Text = fileDialog.FileName;
            }
        }

        private void txtFilePathChanged(object sender, TextChangedEventArgs e)
        {
            // File.Exists returns false for an empty or malformed path, so a blank box just keeps
            // Update disabled.
            btn_update.IsEnabled = File.Exists(m_txt_filePath.Text.Trim());
        }

        private void OnButtonUpdateClick(object sender, RoutedEventArgs e)
        {
            string path = m_txt_filePath.Text.Trim();
            // The file can be removed after the button was enabled, so it is checked again before
            // the path is accepted.
            if (!File.Exists(path))
            {
                MessageBox.Show(this, String.Format("The file \"{0}\" does not exist.", path), "Firmware Update",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _filePath = path;
            _cancelled = false;
            Close();
        }
    }
}
