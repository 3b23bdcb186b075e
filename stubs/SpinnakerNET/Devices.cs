// Stand-in for the camera SDK, written from this library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using SpinnakerNET.GenApi;

namespace SpinnakerNET
{
    public abstract class InterfaceEventHandler
    {
        public abstract void OnDeviceArrival(ulong serialNumber);

        public abstract void OnDeviceRemoval(ulong serialNumber);
    }

    public interface IManagedCamera : IDisposable
    {
        void Init();
        void DeInit();
        bool IsInitialized();
        void BeginAcquisition();
        void EndAcquisition();
        bool IsStreaming();
        IManagedImage GetNextImage();
        IManagedImage GetNextImage(ulong timeoutMs);
        INodeMap GetTLDeviceNodeMap();
        INodeMap GetNodeMap();
        AccessMode GetAccessMode();
        IEnum AcquisitionMode { get; }
        IEnum PixelFormat { get; }
    }

    public interface IManagedInterface : IDisposable
    {
        List<IManagedCamera> GetCameras();
        INodeMap GetTLNodeMap();
        void RegisterEvent(InterfaceEventHandler handler);
        void UnregisterEvent(InterfaceEventHandler handler);
    }

    /// <summary>
    /// A camera whose node maps and frames are given by the host. Frames queued with
    /// <see cref="QueueImage"/> are handed out by GetNextImage while the camera streams.
    /// </summary>
    public class ManagedCamera : IManagedCamera
    {
        private readonly INodeMap _tlDeviceNodeMap;
        private readonly INodeMap _nodeMap;
        private readonly Queue<IManagedImage> _frames = new Queue<IManagedImage>();
        private readonly object _lock = new object();
        private bool _initialized;
        private bool _streaming;

        public ManagedCamera(INodeMap tlDeviceNodeMap, INodeMap nodeMap)
        {
            _tlDeviceNodeMap = tlDeviceNodeMap ?? new NodeMap();
            _nodeMap = nodeMap ?? new NodeMap();
        }

        public AccessMode AccessMode { get; set; } = AccessMode.ReadWrite;

        public ulong SerialNumber
        {
            get
            {
                ulong serial;
                if (TryParseNode("DeviceSerialNumber", out serial) || TryParseNode("DeviceID", out serial))
                {
                    return serial;
                }

                return 0;
            }
        }

        public IEnum AcquisitionMode
        {
            get { return _nodeMap.GetNode<IEnum>("AcquisitionMode"); }
        }

        public IEnum PixelFormat
        {
            get { return _nodeMap.GetNode<IEnum>("PixelFormat"); }
        }

        public void QueueImage(IManagedImage image)
        {
            lock (_lock)
            {
                _frames.Enqueue(image);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Only sets a flag here, so it never fails. The SDK's Init connects to the device and can
        /// throw.
        /// </summary>
        public void Init()
        {
            lock (_lock)
            {
                _initialized = true;
            }
        }

        public void DeInit()
        {
            lock (_lock)
            {
                _streaming = false;
                _initialized = false;
                Monitor.PulseAll(_lock);
            }
        }

        public bool IsInitialized()
        {
            lock (_lock)
            {
                return _initialized;
            }
        }

        /// <summary>
        /// Starts streaming even on a camera that was never initialized. The SDK's BeginAcquisition
        /// throws in that case.
        /// </summary>
        public void BeginAcquisition()
        {
            lock (_lock)
            {
                _streaming = true;
            }
        }

        public void EndAcquisition()
        {
            lock (_lock)
            {
                _streaming = false;
                Monitor.PulseAll(_lock);
            }
        }

        public bool IsStreaming()
        {
            lock (_lock)
            {
                return _streaming;
            }
        }

        public IManagedImage GetNextImage()
        {
            return NextImage(Timeout.Infinite);
        }

        public IManagedImage GetNextImage(ulong timeoutMs)
        {
            return NextImage(timeoutMs >= int.MaxValue ? Timeout.Infinite : (int)timeoutMs);
        }

        public INodeMap GetTLDeviceNodeMap()
        {
            return _tlDeviceNodeMap;
        }

        /// <summary>
        /// Handed out before Init as well. In the SDK, the camera node map gives access to its
        /// features only after Init.
        /// </summary>
        public INodeMap GetNodeMap()
        {
            return _nodeMap;
        }

        public AccessMode GetAccessMode()
        {
            return AccessMode;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _streaming = false;
                Monitor.PulseAll(_lock);
            }
        }

        private IManagedImage NextImage(int timeoutMs)
        {
            lock (_lock)
            {
                DateTime deadline = timeoutMs == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    if (!_streaming)
                    {
                        throw new SpinnakerException("Camera is not streaming", Error.SPINNAKER_ERR_NOT_AVAILABLE);
                    }

                    if (_frames.Count > 0)
                    {
                        return _frames.Dequeue();
                    }

                    if (timeoutMs == Timeout.Infinite)
                    {
                        Monitor.Wait(_lock);
                        continue;
                    }

                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                    {
                        if (_frames.Count > 0 && _streaming)
                        {
                            return _frames.Dequeue();
                        }

                        if (!_streaming)
                        {
                            throw new SpinnakerException("Camera is not streaming", Error.SPINNAKER_ERR_NOT_AVAILABLE);
                        }

                        throw new SpinnakerException("Failed waiting for an image", Error.SPINNAKER_ERR_TIMEOUT);
                    }
                }
            }
        }

        private bool TryParseNode(string name, out ulong value)
        {
            value = 0;
            INode node = _tlDeviceNodeMap.GetNode<INode>(name);
            if (node == null)
            {
                return false;
            }

            IString text = node as IString;
            string s = text != null ? text.Value : node.ToString();
            return ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }

    public class ManagedInterface : IManagedInterface
    {
        private readonly INodeMap _tlNodeMap;
        private readonly List<IManagedCamera> _cameras = new List<IManagedCamera>();
        private readonly List<InterfaceEventHandler> _handlers = new List<InterfaceEventHandler>();
        private readonly object _lock = new object();

        public ManagedInterface(INodeMap tlNodeMap)
        {
            _tlNodeMap = tlNodeMap ?? new NodeMap();
        }

        public void AddCamera(ManagedCamera camera)
        {
            InterfaceEventHandler[] handlers;
            lock (_lock)
            {
                _cameras.Add(camera);
                handlers = _handlers.ToArray();
            }

            foreach (InterfaceEventHandler handler in handlers)
            {
                handler.OnDeviceArrival(camera.SerialNumber);
            }
        }

        public void RemoveCamera(ManagedCamera camera)
        {
            InterfaceEventHandler[] handlers;
            lock (_lock)
            {
                if (!_cameras.Remove(camera))
                {
                    return;
                }

                handlers = _handlers.ToArray();
            }

            foreach (InterfaceEventHandler handler in handlers)
            {
                handler.OnDeviceRemoval(camera.SerialNumber);
            }
        }

        public List<IManagedCamera> GetCameras()
        {
            lock (_lock)
            {
                return new List<IManagedCamera>(_cameras);
            }
        }

        public INodeMap GetTLNodeMap()
        {
            return _tlNodeMap;
        }

        public void RegisterEvent(InterfaceEventHandler handler)
        {
            lock (_lock)
            {
                if (handler != null && !_handlers.Contains(handler))
                {
                    _handlers.Add(handler);
                }
            }
        }

        public void UnregisterEvent(InterfaceEventHandler handler)
        {
            lock (_lock)
            {
                _handlers.Remove(handler);
            }
        }

        public void Dispose()
        {
            // The interface belongs to the static machine and outlives any one user's reference,
            // so registrations stay until they are unregistered.
        }
    }

    /// <summary>
    /// Entry point to the devices. The machine is static: a host sets interfaces up with
    /// <see cref="AddInterface"/> before any ManagedSystem is created.
    /// </summary>
    public class ManagedSystem : IDisposable
    {
        private static readonly List<IManagedInterface> s_interfaces = new List<IManagedInterface>();
        private static readonly object s_lock = new object();
        private static readonly NodeMap s_systemNodeMap = new NodeMap();

        public static INodeMap SystemNodeMap
        {
            get { return s_systemNodeMap; }
        }

        public static void AddInterface(IManagedInterface managedInterface)
        {
            lock (s_lock)
            {
                s_interfaces.Add(managedInterface);
            }
        }

        public static void RemoveInterface(IManagedInterface managedInterface)
        {
            lock (s_lock)
            {
                s_interfaces.Remove(managedInterface);
            }
        }

        /// <summary>
        /// Returns only what a host passed to AddInterface. The SDK enumerates the machine's
        /// transport-layer interfaces instead.
        /// </summary>
        public List<IManagedInterface> GetInterfaces()
        {
            lock (s_lock)
            {
                return new List<IManagedInterface>(s_interfaces);
            }
        }

        public INodeMap GetTLNodeMap()
        {
            return s_systemNodeMap;
        }

        /// <summary>
        /// Empty in this stub, so the static interfaces outlive every ManagedSystem. The SDK's
        /// Dispose releases the system instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
