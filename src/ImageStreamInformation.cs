using System;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// A snapshot of a stream's information, handed to the subscribers of the image display's
    /// stream-information event. The values do not change after the snapshot is taken.
    /// </summary>
    public class ImageStreamInformation
    {
        /// <summary>Frames per second converted for display.</summary>
        public double ProcessedFrameRate { get; internal set; }

        /// <summary>Frames per second drawn.</summary>
        public double DisplayedFrameRate { get; internal set; }

        /// <summary>Frames per second received from the camera.</summary>
        public double ReceivedFrameRate { get; internal set; }

        public uint ImageWidth { get; internal set; }

        public uint ImageHeight { get; internal set; }

        public string PixelFormat { get; internal set; } = "";

        public uint BitsPerPixel { get; internal set; }

        /// <summary>Camera timestamp of the latest frame.</summary>
        public ulong ImageTimestamp { get; internal set; }

        public ulong FrameId { get; internal set; }

        public string DeviceModelName { get; internal set; } = "";

        public string DeviceSerialNumber { get; internal set; } = "";

        /// <summary>Local time of the latest frame information update.</summary>
        public DateTime LastUpdateTime { get; internal set; }

        /// <summary>Cursor position text, e.g. "X:10 , Y:20 ".</summary>
        public string CursorPosition { get; internal set; } = "";

        /// <summary>Pixel value under the cursor, e.g. "(RGB: 001,002,003)".</summary>
        public string PixelValue { get; internal set; } = "";

        /// <summary>Zoom text, e.g. "50%".</summary>
        public string ZoomLevel { get; internal set; } = "";

        /// <summary>Displayed size text, e.g. "(612,512)".</summary>
        public string DisplaySize { get; internal set; } = "";

        internal ImageStreamInformation Copy()
        {
            return (ImageStreamInformation)MemberwiseClone();
        }
    }
}
