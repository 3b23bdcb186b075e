using System.Windows.Forms;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Add a simple user control to visualize and edit an IP Address.
    /// </summary>
    partial class IPAddressControl: UserControl
    {
    }
}
