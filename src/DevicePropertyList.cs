using System;
using System.Collections.Generic;
using System.Text;
using SpinnakerNET.GenApi;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// The names and values of the readable nodes of a transport-layer node map, for the
    /// properties window and the clipboard. For a device node map the serial number (or device
    /// ID) comes first.
    /// </summary>
    internal class DevicePropertyList
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DevicePropertyList));
        private readonly List<KeyValuePair<string, string>> _properties = new List<KeyValuePair<string, string>>();

        public DevicePropertyList(INodeMap nodeMap, bool isDeviceNodeMap)
        {
            if (nodeMap == null)
            {
                return;
            }

            List<KeyValuePair<string, string>> identity = new List<KeyValuePair<string, string>>();
            foreach (INode node in nodeMap.GetNodes())
            {
                // A command has no value to show.
                if (node == null || node is ICommand || !node.IsAvailable || !node.IsReadable)
                {
                    continue;
                }

                string value;
                try
                {
                    value = node.ToString() ?? "";
                }
                catch (Exception ex)
                {
                    log.Debug(String.Format("Node {0} could not be read.", node.Name), ex);
                    continue;
                }

                string name = string.IsNullOrEmpty(node.DisplayName) ? node.Name : node.DisplayName;
                KeyValuePair<string, string> pair = new KeyValuePair<string, string>(name, value);
                if (isDeviceNodeMap && (node.Name == "DeviceSerialNumber" || node.Name == "DeviceID"))
                {
                    identity.Add(pair);
                }
                else
                {
                    _properties.Add(pair);
                }
            }
            _properties.InsertRange(0, identity);
        }

        public IList<KeyValuePair<string, string>> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// One "name: value" line per property.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> property in _properties)
            {
                text.AppendLine(String.Format("{0}: {1}", property.Key, property.Value));
            }
            return text.ToString();
        }
    }
}
