using System;
using System.Windows;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Shown by the selection control when a scan finds an ORYX camera, while the persistent
    /// setting ShowOryxInfo is on. "Don't show this again" turns the setting off and saves it.
    /// </summary>
    internal partial class OryxInfoWindow : Window
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(OryxInfoWindow));

        public OryxInfoWindow()
        {
            InitializeComponent();
        }

        private void OnDontShowAgainChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                PersistentSettings settings = PersistentSettings.Instance;
                settings.CameraSelectionControlPersistentSettings.ShowOryxInfo = m_chk_dontShowAgain.IsChecked != true;
                settings.SavePersistentSettings();
            }
            catch (Exception ex)
            {
                log.Error("Problem saving settings.", ex);
            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
