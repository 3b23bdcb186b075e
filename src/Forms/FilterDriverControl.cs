/*
 * Lists the GigE interfaces of a ManagedSystem in a checked list, one item per interface, and
 * writes the filter driver node of an interface when the user checks or unchecks its item. The
 * constructor builds the controls before it loads the interfaces, because loading writes to the
 * list and the status label. _interfaces and the list's items are kept parallel by index, so the
 * check handler finds the interface by the item's index. The _loading flag mutes the handler while
 * items are added with their initial state. Dispose clears the interfaces and disposes the system.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI.Forms
{
    /// <summary>
    /// Lists the system's GigE interfaces with the state of their filter driver and lets the user
    /// enable or disable it per interface. The system handle is kept for the control's lifetime.
    /// </summary>
    internal class FilterDriverControl : UserControl
    {
        /// <summary>
        /// One logger is shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(FilterDriverControl));

        /// <summary>
        /// Boolean node of an interface's transport-layer node map holding the filter driver state.
        /// </summary>
        internal const string FilterDriverNodeName = "GevInterfaceFilterDriverStatus";

        /// <summary>
        /// Set to null in Dispose, so a second dispose skips it.
        /// </summary>
        private ManagedSystem _system;
        /// <summary>
        /// Entry i belongs to list item i. LoadInterfaces adds both together, and the check handler
        /// depends on this.
        /// </summary>
        private readonly List<IManagedInterface> _interfaces = new List<IManagedInterface>();
        private CheckedListBox _interfaceListBox;
        private Label _statusLabel;
        /// <summary>
        /// True only while LoadInterfaces adds items, so the handler ignores any check events that
        /// the initial states raise.
        /// </summary>
        private bool _loading;

        public FilterDriverControl()
        {
            // Must come before LoadInterfaces, which uses _interfaceListBox and _statusLabel.
            InitializeComponent();
            _system = new ManagedSystem();
            LoadInterfaces();
        }

        /// <summary>
        /// The GigE interfaces shown, in list order.
        /// </summary>
        internal IList<IManagedInterface> Interfaces
        {
            // A read-only wrapper, so callers cannot reorder the list and break its match with the
            // items.
            get { return _interfaces.AsReadOnly(); }
        }

        /// <summary>
        /// The list of interfaces; an item is checked when its filter driver is enabled.
        /// </summary>
        internal CheckedListBox InterfaceListBox
        {
            get { return _interfaceListBox; }
        }

        private void LoadInterfaces()
        {
            _loading = true;
            try
            {
                foreach (IManagedInterface iface in _system.GetInterfaces())
                {
                    INodeMap nodeMap = iface.GetTLNodeMap();
                    DeviceInformation info = new DeviceInformation(nodeMap, false);
                    // Interfaces whose type is not GEV are skipped and never listed.
                    if (!string.Equals(info.InterfaceType, "GEV", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    IBool filterNode = nodeMap.GetNode<IBool>(FilterDriverNodeName);
                    // An interface without a readable node is still listed, unchecked and marked,
                    // and a later check of it is refused by the handler.
                    bool available = filterNode != null && filterNode.IsAvailable && filterNode.IsReadable;
                    // An empty display name falls back to the interface ID.
                    string name = info.InterfaceDisplayName.Length > 0 ? info.InterfaceDisplayName : info.InterfaceID;
                    if (!available)
                    {
                        name += " (filter driver not available)";
                    }

                    _interfaces.Add(iface);
                    // The && short-circuit keeps Value from being read when the node is null or
                    // unavailable.
                    _interfaceListBox.Items.Add(name, available && filterNode.Value);
                }
            }
            catch (Exception ex)
            {
                // Interfaces added before the exception stay listed.
                log.Warn("Problem listing the GigE interfaces.", ex);
                _statusLabel.Text = "The interfaces could not be listed.";
            }
            finally
            {
                _loading = false;
            }

            // The empty-text test keeps the listing error from being replaced by the "none found"
            // message.
            if (_interfaces.Count == 0 && _statusLabel.Text.Length == 0)
            {
                _statusLabel.Text = "No GigE interface found.";
            }
        }

        private void InterfaceListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            // With CheckOnClick, one click produces the new state here before the box shows it.
            bool enable = e.NewValue == CheckState.Checked;
            string name = _interfaceListBox.Items[e.Index].ToString();
            try
            {
                IBool filterNode = _interfaces[e.Index].GetTLNodeMap().GetNode<IBool>(FilterDriverNodeName);
                if (filterNode == null || !filterNode.IsAvailable || !filterNode.IsWritable)
                {
                    // Putting back the current value cancels the check, so the box keeps showing
                    // the driver's real state.
                    e.NewValue = e.CurrentValue;
                    _statusLabel.Text = string.Format("The filter driver of {0} cannot be changed.", name);
                    return;
                }

                // If this write throws, the catch block reverts the check the same way.
                filterNode.Value = enable;
                _statusLabel.Text = string.Format("Filter driver {0} on {1}.", enable ? "enabled" : "disabled", name);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Problem changing the filter driver of {0}.", name), ex);
                e.NewValue = e.CurrentValue;
                _statusLabel.Text = string.Format("Changing the filter driver of {0} failed: {1}", name, ex.Message);
            }
        }

        private void InitializeComponent()
        {
            _interfaceListBox = new CheckedListBox { CheckOnClick = true, Width = 380, Height = 140, IntegralHeight = false };
            _interfaceListBox.ItemCheck += InterfaceListBox_ItemCheck;
            _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(380, 0), Text = "" };
            Label caption = new Label { AutoSize = true, Text = "GigE interfaces (checked: filter driver enabled):" };

            FlowLayoutPanel layout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                WrapContents = false
            };
            layout.Controls.Add(caption);
            layout.Controls.Add(_interfaceListBox);
            layout.Controls.Add(_statusLabel);

            Controls.Add(layout);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _interfaces.Clear();
                if (_system != null)
                {
                    _system.Dispose();
                    _system = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
