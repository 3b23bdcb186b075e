// Stand-in for the camera SDK, written from this library's callers.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SpinnakerNET
{
    /// <summary>
    /// An image in unmanaged memory. It either owns its buffer (allocated and zero-filled by
    /// ResetImage or the constructors) or wraps memory given by the caller, which it never frees.
    /// </summary>
    public partial class ManagedImage : IManagedImage
    {
        private static readonly object s_colorLock = new object();
        private static ColorProcessingAlgorithm s_defaultColorProcessing = ColorProcessingAlgorithm.DEFAULT;

        private IntPtr _data = IntPtr.Zero;
        private bool _ownsData;
        private ulong _dataSize;
        private uint _width;
        private uint _height;
        private uint _offsetX;
        private uint _offsetY;
        private PixelFormatEnums _pixelFormat = PixelFormatEnums.Mono8;

        public ManagedImage()
        {
        }

        public unsafe ManagedImage(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums format, void* data)
        {
            if (data == null)
            {
                ResetImage(width, height, offsetX, offsetY, format);
            }
            else
            {
                SetGeometry(width, height, offsetX, offsetY, format);
                _data = (IntPtr)data;
                _ownsData = false;
                _dataSize = (ulong)width * height * BytesPerPixel(format);
            }
        }

        public ManagedImage(uint width, uint height, PixelFormatEnums format, byte[] pixels)
        {
            ResetImage(width, height, 0, 0, format);
            if (pixels != null)
            {
                Marshal.Copy(pixels, 0, _data, (int)Math.Min((ulong)pixels.Length, _dataSize));
            }
        }

        ~ManagedImage()
        {
            FreeData();
        }

        public uint Width
        {
            get { return _width; }
        }

        public uint Height
        {
            get { return _height; }
        }

        public uint OffsetX
        {
            get { return _offsetX; }
        }

        public uint OffsetY
        {
            get { return _offsetY; }
        }

        public uint Stride
        {
            get { return _width * BytesPerPixel(_pixelFormat); }
        }

        public uint BitsPerPixel
        {
            get { return BitsPerPixelOf(_pixelFormat); }
        }

        public ulong DataSize
        {
            get { return _dataSize; }
        }

        public unsafe byte* NativeData
        {
            get { return (byte*)_data; }
        }

        public PixelFormatEnums PixelFormat
        {
            get { return _pixelFormat; }
        }

        public string PixelFormatName
        {
            get { return _pixelFormat.ToString(); }
        }

        public ulong TLPixelFormat
        {
            get { return (ulong)_pixelFormat; }
        }

        public ulong FrameID { get; set; }

        public ulong TimeStamp { get; set; }

        /// <summary>
        /// Settable in this stub, so callers can supply the frame ID, timestamp and incomplete
        /// flag; the SDK takes them from the received frame.
        /// </summary>
        public bool IsIncomplete { get; set; }

        public ImageStatus ImageStatus
        {
            // This stub gives only two statuses, chosen by IsIncomplete alone, so CRC failures,
            // missing packets and unknown errors never appear; the SDK reports the status found
            // for the frame.
            get { return IsIncomplete ? ImageStatus.IMAGE_DATA_INCOMPLETE : ImageStatus.IMAGE_NO_ERROR; }
        }

        public ManagedChunkData ChunkData { get; set; } = new ManagedChunkData();

        public static void SetDefaultColorProcessing(ColorProcessingAlgorithm algorithm)
        {
            lock (s_colorLock)
            {
                s_defaultColorProcessing = algorithm;
            }
        }

        public static ColorProcessingAlgorithm GetDefaultColorProcessing()
        {
            lock (s_colorLock)
            {
                return s_defaultColorProcessing;
            }
        }

        public void ResetImage(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums format)
        {
            ulong size = (ulong)width * height * BytesPerPixel(format);
            if (!(_ownsData && _data != IntPtr.Zero && _dataSize == size))
            {
                FreeData();
                _data = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1UL));
                _ownsData = true;
                _dataSize = size;
            }

            ZeroFill(_data, size);
            SetGeometry(width, height, offsetX, offsetY, format);
        }

        public void Release()
        {
            // Frames are not taken from a driver queue here, so releasing only gives the memory back.
            FreeData();
        }

        public void Dispose()
        {
            FreeData();
            GC.SuppressFinalize(this);
        }

        internal static uint BitsPerPixelOf(PixelFormatEnums format)
        {
            switch (format)
            {
                case PixelFormatEnums.Mono8:
                case PixelFormatEnums.Raw8:
                case PixelFormatEnums.BayerRG8:
                case PixelFormatEnums.Polarized8:
                case PixelFormatEnums.BayerRGPolarized8:
                    return 8;
                case PixelFormatEnums.Mono16:
                    return 16;
                case PixelFormatEnums.BGR8:
                    return 24;
                case PixelFormatEnums.BGRa8:
                    return 32;
                default:
                    throw new SpinnakerException("Unknown pixel format " + format, Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }
        }

        internal static uint BytesPerPixel(PixelFormatEnums format)
        {
            return BitsPerPixelOf(format) / 8;
        }

        private void SetGeometry(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums format)
        {
            _width = width;
            _height = height;
            _offsetX = offsetX;
            _offsetY = offsetY;
            _pixelFormat = format;
        }

        private void FreeData()
        {
            if (_ownsData && _data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_data);
            }

            _data = IntPtr.Zero;
            _ownsData = false;
            _dataSize = 0;
        }

        private static unsafe void ZeroFill(IntPtr data, ulong size)
        {
            byte* p = (byte*)data;
            for (ulong i = 0; i < size; i++)
            {
                p[i] = 0;
            }
        }
    }
}
