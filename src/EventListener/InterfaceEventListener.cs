namespace SpinnakerNET.GUI.EventListener
{
    /// <summary>
    /// Receives an interface's device arrival and removal callbacks (on an SDK thread) and passes
    /// the serial number on to the subscribed handlers. Subscribers marshal to their own thread.
    /// </summary>
    internal class InterfaceEventListener : InterfaceEventHandler
    {
        public delegate void DeviceArrival(ulong serialNumber);

        public delegate void DeviceRemoval(ulong serialNumber);

        public event DeviceArrival DeviceArrivalHandler;

        public event DeviceRemoval DeviceRemovalHandler;

        public override void OnDeviceArrival(ulong serialNumber)
        {
            DeviceArrival handler = DeviceArrivalHandler;
            if (handler != null)
            {
                handler(serialNumber);
            }
        }

        public override void OnDeviceRemoval(ulong serialNumber)
        {
            DeviceRemoval handler = DeviceRemovalHandler;
            if (handler != null)
            {
                handler(serialNumber);
            }
        }
    }
}
