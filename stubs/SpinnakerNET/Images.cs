// Stand-in for the camera SDK, written from this library's callers.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SpinnakerNET
{
    public enum ImageStatus
    {
        IMAGE_NO_ERROR,
        IMAGE_DATA_INCOMPLETE,
        IMAGE_CRC_CHECK_FAILED,
        IMAGE_MISSING_PACKETS,
        IMAGE_UNKNOWN_ERROR
    }

    /// <summary>Pixel formats; the numeric value is also the transport layer pixel format code.</summary>
    public enum PixelFormatEnums
    {
        Mono8,
        Mono16,
        Raw8,
        BayerRG8,
        BGR8,
        BGRa8,
        Polarized8,
        BayerRGPolarized8
    }

    public enum ColorProcessingAlgorithm
    {
        DEFAULT,
        NO_COLOR_PROCESSING,
        NEAREST_NEIGHBOR,
        NEAREST_NEIGHBOR_AVG,
        BILINEAR,
        EDGE_SENSING,
        HQ_LINEAR,
        IPP,
        DIRECTIONAL_FILTER,
        RIGOROUS,
        WEIGHTED_DIRECTIONAL_FILTER
    }

    public enum PolarizationAlgorithm
    {
        S0,
        S1,
        S2,
        HS0,
        HS1,
        HS2,
        DoLP,
        RDoLP,
        AoP,
        RAoP
    }

    public enum PolarizationResolution
    {
        ReducedResolution,
        FullResolution
    }

    public class ManagedChunkData
    {
        public long InferenceResult { get; set; }
        public double InferenceConfidence { get; set; }
    }

    public interface IManagedImage : IDisposable
    {
        uint Width { get; }
        uint Height { get; }
        uint OffsetX { get; }
        uint OffsetY { get; }
        uint Stride { get; }
        uint BitsPerPixel { get; }
        ulong DataSize { get; }
        unsafe byte* NativeData { get; }
        PixelFormatEnums PixelFormat { get; }
        string PixelFormatName { get; }
        ulong TLPixelFormat { get; }
        ulong FrameID { get; }
        ulong TimeStamp { get; }
        bool IsIncomplete { get; }
        ImageStatus ImageStatus { get; }
        ManagedChunkData ChunkData { get; }
        Bitmap bitmap { get; }
        void Convert(IManagedImage dest, PixelFormatEnums format);
        void DeepCopy(IManagedImage source);
        IManagedImage ExtractPolarization(PolarizationAlgorithm algorithm, PolarizationResolution resolution);
        void ResetImage(uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums format);
        void Save(string path);
        void Release();
    }
}
