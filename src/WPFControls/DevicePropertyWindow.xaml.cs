using System.Windows;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Shows the names and values of a transport-layer node map (a device's when isDeviceNodeMap
    /// is true, an interface's otherwise). The control also builds it without showing it, only to
    /// put ToString() on the clipboard.
    /// </summary>
    internal partial class DevicePropertyWindow : Window
    {
        private readonly DevicePropertyList _properties;

        public DevicePropertyWindow(INodeMap nodeMap, bool isDeviceNodeMap)
        {
            InitializeComponent();

            _properties = new DevicePropertyList(nodeMap, isDeviceNodeMap);
            m_propertyList.ItemsSource = _properties.Properties;
            Title = isDeviceNodeMap ? "Device Properties" : "Interface Properties";
        }

        /// <summary>
        /// The shown properties as text, one "name: value" line each.
        /// </summary>
        public override string ToString()
        {
            return _properties.ToString();
        }

        private void OnButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
