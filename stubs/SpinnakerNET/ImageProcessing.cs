// Stand-in for the camera SDK, written from this library's callers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SpinnakerNET
{
    /// <summary>
    /// Pixel work of the image: conversion, copies, polarization extraction, bitmap and files.
    /// </summary>
    public partial class ManagedImage
    {
        /// <summary>
        /// A System.Drawing copy of the pixels (grey palette for one-byte formats); null while the
        /// image holds no pixels.
        /// </summary>
        public Bitmap bitmap
        {
            get
            {
                if (_width == 0 || _height == 0 || _data == IntPtr.Zero)
                {
                    return null;
                }

                if (_pixelFormat == PixelFormatEnums.BayerRG8 || _pixelFormat == PixelFormatEnums.Mono16)
                {
                    using (ManagedImage converted = new ManagedImage())
                    {
                        Convert(converted, _pixelFormat == PixelFormatEnums.Mono16 ? PixelFormatEnums.Mono8 : PixelFormatEnums.BGR8);
                        return converted.bitmap;
                    }
                }

                System.Drawing.Imaging.PixelFormat bitmapFormat;
                switch (_pixelFormat)
                {
                    case PixelFormatEnums.BGR8:
                        bitmapFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                        break;
                    case PixelFormatEnums.BGRa8:
                        bitmapFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                        break;
                    default:
                        bitmapFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                        break;
                }

                Bitmap result = new Bitmap((int)_width, (int)_height, bitmapFormat);
                if (bitmapFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
                {
                    ColorPalette palette = result.Palette;
                    for (int i = 0; i < 256; i++)
                    {
                        palette.Entries[i] = Color.FromArgb(i, i, i);
                    }

                    result.Palette = palette;
                }

                byte[] pixels = CopyBytes();
                int rowBytes = (int)Stride;
                BitmapData locked = result.LockBits(new Rectangle(0, 0, (int)_width, (int)_height), ImageLockMode.WriteOnly, bitmapFormat);
                try
                {
                    for (int row = 0; row < (int)_height; row++)
                    {
                        Marshal.Copy(pixels, row * rowBytes, locked.Scan0 + (row * locked.Stride), rowBytes);
                    }
                }
                finally
                {
                    result.UnlockBits(locked);
                }

                return result;
            }
        }

        /// <summary>
        /// Writes this image converted to <paramref name="format"/> into <paramref name="dest"/>. A
        /// destination whose buffer already has the needed size is written in place (this is how a
        /// caller's own memory is filled); otherwise the destination gets a new buffer of its own.
        /// </summary>
        public void Convert(IManagedImage dest, PixelFormatEnums format)
        {
            ManagedImage target = AsManagedImage(dest);
            byte[] converted = ConvertBytes(format);
            target.TakePixels(converted, _width, _height, _offsetX, _offsetY, format);
        }

        /// <summary>Makes this image an exact copy of <paramref name="source"/>.</summary>
        public void DeepCopy(IManagedImage source)
        {
            if (source == null)
            {
                throw new SpinnakerException("No source image", Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            if (ReferenceEquals(source, this))
            {
                return;
            }

            byte[] pixels = ReadBytes(source);
            TakePixels(pixels, source.Width, source.Height, source.OffsetX, source.OffsetY, source.PixelFormat);
            FrameID = source.FrameID;
            TimeStamp = source.TimeStamp;
            IsIncomplete = source.IsIncomplete;
            ManagedChunkData chunk = source.ChunkData;
            ChunkData = chunk == null ? null : new ManagedChunkData { InferenceResult = chunk.InferenceResult, InferenceConfidence = chunk.InferenceConfidence };
        }

        /// <summary>
        /// Derives one polarization quantity from the 2×2 polarizer cells (top-left 90°,
        /// top-right 45°, bottom-left 135°, bottom-right 0°). Returns a new image the caller owns.
        /// </summary>
        public IManagedImage ExtractPolarization(PolarizationAlgorithm algorithm, PolarizationResolution resolution)
        {
            if (BytesPerPixel(_pixelFormat) != 1 || _pixelFormat == PixelFormatEnums.BayerRG8)
            {
                throw new SpinnakerException("Polarization needs a polarized 8-bit image, not " + _pixelFormat, Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            bool heatmap;
            switch (algorithm)
            {
                case PolarizationAlgorithm.S0:
                case PolarizationAlgorithm.S1:
                case PolarizationAlgorithm.S2:
                case PolarizationAlgorithm.DoLP:
                case PolarizationAlgorithm.AoP:
                    heatmap = false;
                    break;
                case PolarizationAlgorithm.HS0:
                case PolarizationAlgorithm.HS1:
                case PolarizationAlgorithm.HS2:
                case PolarizationAlgorithm.RDoLP:
                case PolarizationAlgorithm.RAoP:
                    heatmap = true;
                    break;
                default:
                    throw new SpinnakerException("Unknown polarization algorithm " + algorithm, Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            byte[] source = CopyBytes();
            uint cellsX = _width / 2;
            uint cellsY = _height / 2;

            // One value per cell, on the 0..255 scale of the quantity's full range.
            double[] cellValues = new double[cellsX * cellsY];
            for (uint cy = 0; cy < cellsY; cy++)
            {
                for (uint cx = 0; cx < cellsX; cx++)
                {
                    uint topLeft = (2 * cy * _width) + (2 * cx);
                    double i90 = source[topLeft];
                    double i45 = source[topLeft + 1];
                    double i135 = source[topLeft + _width];
                    double i0 = source[topLeft + _width + 1];
                    cellValues[(cy * cellsX) + cx] = PolarizationLevel(algorithm, i0, i45, i90, i135);
                }
            }

            PixelFormatEnums outFormat = heatmap ? PixelFormatEnums.BGRa8 : PixelFormatEnums.Mono8;
            bool full = resolution == PolarizationResolution.FullResolution;
            uint outWidth = full ? _width : cellsX;
            uint outHeight = full ? _height : cellsY;
            uint outBytes = BytesPerPixel(outFormat);
            byte[] output = new byte[outWidth * outHeight * outBytes];

            if (cellsX > 0 && cellsY > 0)
            {
                for (uint y = 0; y < outHeight; y++)
                {
                    uint cy = full ? Math.Min(y / 2, cellsY - 1) : y;
                    for (uint x = 0; x < outWidth; x++)
                    {
                        uint cx = full ? Math.Min(x / 2, cellsX - 1) : x;
                        double level = cellValues[(cy * cellsX) + cx];
                        uint index = ((y * outWidth) + x) * outBytes;
                        if (heatmap)
                        {
                            HeatmapColor(level / 255.0, output, index);
                        }
                        else
                        {
                            output[index] = ToByte(level);
                        }
                    }
                }
            }

            ManagedImage result = new ManagedImage();
            result.TakePixels(output, outWidth, outHeight, _offsetX, _offsetY, outFormat);
            result.FrameID = FrameID;
            result.TimeStamp = TimeStamp;
            return result;
        }

        /// <summary>Writes the image to a file whose kind follows the extension.</summary>
        public void Save(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new SpinnakerException("No file name given", Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                switch (extension)
                {
                    case ".bmp":
                        SaveBitmap(path, ImageFormat.Bmp);
                        break;
                    case ".png":
                        SaveBitmap(path, ImageFormat.Png);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        SaveBitmap(path, ImageFormat.Jpeg);
                        break;
                    case ".tif":
                    case ".tiff":
                        SaveBitmap(path, ImageFormat.Tiff);
                        break;
                    case ".pgm":
                        SavePortable(path, false);
                        break;
                    case ".ppm":
                        SavePortable(path, true);
                        break;
                    case ".raw":
                        File.WriteAllBytes(path, CopyBytes());
                        break;
                    default:
                        throw new SpinnakerException("Unsupported file type '" + extension + "'", Error.SPINNAKER_ERR_INVALID_PARAMETER);
                }
            }
            catch (SpinnakerException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SpinnakerException("Failed to save image to " + path + ": " + e.Message, Error.SPINNAKER_ERR_IO);
            }
        }

        private void SaveBitmap(string path, ImageFormat imageFormat)
        {
            using (Bitmap image = bitmap)
            {
                image.Save(path, imageFormat);
            }
        }

        private void SavePortable(string path, bool colour)
        {
            PixelFormatEnums format = colour ? PixelFormatEnums.BGR8 : (_pixelFormat == PixelFormatEnums.Mono16 ? PixelFormatEnums.Mono16 : PixelFormatEnums.Mono8);
            byte[] pixels = ConvertBytes(format);
            byte[] body = new byte[pixels.Length];
            if (format == PixelFormatEnums.BGR8)
            {
                // The file holds RGB.
                for (int i = 0; i + 2 < pixels.Length; i += 3)
                {
                    body[i] = pixels[i + 2];
                    body[i + 1] = pixels[i + 1];
                    body[i + 2] = pixels[i];
                }
            }
            else if (format == PixelFormatEnums.Mono16)
            {
                // The file holds 16-bit samples most significant byte first.
                for (int i = 0; i + 1 < pixels.Length; i += 2)
                {
                    body[i] = pixels[i + 1];
                    body[i + 1] = pixels[i];
                }
            }
            else
            {
                Buffer.BlockCopy(pixels, 0, body, 0, pixels.Length);
            }

            string header = (colour ? "P6" : "P5") + "\n" + _width + " " + _height + "\n" + (format == PixelFormatEnums.Mono16 ? "65535" : "255") + "\n";
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                file.Write(headerBytes, 0, headerBytes.Length);
                file.Write(body, 0, body.Length);
            }
        }

        /// <summary>Fills this image with the given bytes, in place when the buffer already has that size.</summary>
        private void TakePixels(byte[] pixels, uint width, uint height, uint offsetX, uint offsetY, PixelFormatEnums format)
        {
            ulong size = (ulong)pixels.Length;
            if (_data == IntPtr.Zero || _dataSize != size)
            {
                FreeData();
                _data = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1UL));
                _ownsData = true;
                _dataSize = size;
            }

            if (pixels.Length > 0)
            {
                Marshal.Copy(pixels, 0, _data, pixels.Length);
            }

            SetGeometry(width, height, offsetX, offsetY, format);
        }

        private byte[] CopyBytes()
        {
            byte[] pixels = new byte[(ulong)_width * _height * BytesPerPixel(_pixelFormat)];
            if (pixels.Length > 0)
            {
                if (_data == IntPtr.Zero || _dataSize < (ulong)pixels.Length)
                {
                    throw new SpinnakerException("Image has no data", Error.SPINNAKER_ERR_NOT_AVAILABLE);
                }

                Marshal.Copy(_data, pixels, 0, pixels.Length);
            }

            return pixels;
        }

        private static unsafe byte[] ReadBytes(IManagedImage source)
        {
            ManagedImage managed = source as ManagedImage;
            if (managed != null)
            {
                return managed.CopyBytes();
            }

            byte[] pixels = new byte[(ulong)source.Stride * source.Height];
            if (pixels.Length > 0)
            {
                Marshal.Copy((IntPtr)source.NativeData, pixels, 0, pixels.Length);
            }

            return pixels;
        }

        private static ManagedImage AsManagedImage(IManagedImage image)
        {
            ManagedImage managed = image as ManagedImage;
            if (managed == null)
            {
                throw new SpinnakerException("Destination must be a ManagedImage", Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            return managed;
        }

        private byte[] ConvertBytes(PixelFormatEnums format)
        {
            byte[] source = CopyBytes();
            if (format == _pixelFormat)
            {
                return source;
            }

            uint count = _width * _height;
            switch (format)
            {
                case PixelFormatEnums.Mono8:
                case PixelFormatEnums.Mono16:
                case PixelFormatEnums.BGR8:
                case PixelFormatEnums.BGRa8:
                    break;
                default:
                    // Only Mono8, Mono16, BGR8 and BGRa8 can be targets here. The SDK converts to
                    // many more formats, RGB8 among them, which this stub rejects.
                    throw new SpinnakerException("Conversion from " + _pixelFormat + " to " + format + " is not supported", Error.SPINNAKER_ERR_INVALID_PARAMETER);
            }

            // Every pixel as 16-bit red, green and blue.
            ushort[] rgb = ToRgb16(source, count);
            byte[] output = new byte[count * BytesPerPixel(format)];
            for (uint i = 0; i < count; i++)
            {
                int r = rgb[3 * i];
                int g = rgb[(3 * i) + 1];
                int b = rgb[(3 * i) + 2];
                switch (format)
                {
                    case PixelFormatEnums.Mono8:
                        output[i] = (byte)(Luminance(r, g, b) >> 8);
                        break;
                    case PixelFormatEnums.Mono16:
                        int y = Luminance(r, g, b);
                        output[2 * i] = (byte)(y & 0xFF);
                        output[(2 * i) + 1] = (byte)(y >> 8);
                        break;
                    case PixelFormatEnums.BGR8:
                        output[3 * i] = (byte)(b >> 8);
                        output[(3 * i) + 1] = (byte)(g >> 8);
                        output[(3 * i) + 2] = (byte)(r >> 8);
                        break;
                    default:
                        output[4 * i] = (byte)(b >> 8);
                        output[(4 * i) + 1] = (byte)(g >> 8);
                        output[(4 * i) + 2] = (byte)(r >> 8);
                        output[(4 * i) + 3] = 255;
                        break;
                }
            }

            return output;
        }

        private ushort[] ToRgb16(byte[] source, uint count)
        {
            ushort[] rgb = new ushort[count * 3];
            switch (_pixelFormat)
            {
                case PixelFormatEnums.Mono16:
                    for (uint i = 0; i < count; i++)
                    {
                        ushort v = (ushort)(source[2 * i] | (source[(2 * i) + 1] << 8));
                        rgb[3 * i] = rgb[(3 * i) + 1] = rgb[(3 * i) + 2] = v;
                    }

                    break;
                case PixelFormatEnums.BGR8:
                case PixelFormatEnums.BGRa8:
                    uint bytes = BytesPerPixel(_pixelFormat);
                    for (uint i = 0; i < count; i++)
                    {
                        rgb[3 * i] = (ushort)(source[(bytes * i) + 2] * 257);
                        rgb[(3 * i) + 1] = (ushort)(source[(bytes * i) + 1] * 257);
                        rgb[(3 * i) + 2] = (ushort)(source[bytes * i] * 257);
                    }

                    break;
                case PixelFormatEnums.BayerRG8:
                    // Any algorithm other than NO_COLOR_PROCESSING gives the same
                    // nearest-neighbour result here. The SDK demosaics with the algorithm that is
                    // selected.
                    if (GetDefaultColorProcessing() != ColorProcessingAlgorithm.NO_COLOR_PROCESSING)
                    {
                        Demosaic(source, rgb);
                        break;
                    }

                    goto default;
                default:
                    // Mono8, Raw8 and the polarized formats are grey.
                    for (uint i = 0; i < count; i++)
                    {
                        ushort v = (ushort)(source[i] * 257);
                        rgb[3 * i] = rgb[(3 * i) + 1] = rgb[(3 * i) + 2] = v;
                    }

                    break;
            }

            return rgb;
        }

        /// <summary>
        /// Nearest-neighbour demosaic of an RGGB mosaic: every pixel takes the red, the mean of the
        /// two greens and the blue of the 2×2 cell it lies in (the last cell for an odd edge).
        /// </summary>
        private void Demosaic(byte[] source, ushort[] rgb)
        {
            uint width = _width;
            uint height = _height;
            for (uint y = 0; y < height; y++)
            {
                for (uint x = 0; x < width; x++)
                {
                    uint i = (y * width) + x;
                    if (width < 2 || height < 2)
                    {
                        rgb[3 * i] = rgb[(3 * i) + 1] = rgb[(3 * i) + 2] = (ushort)(source[i] * 257);
                        continue;
                    }

                    uint cx = Math.Min(x & ~1u, width - 2);
                    uint cy = Math.Min(y & ~1u, height - 2);
                    uint red = (cy * width) + cx;
                    uint blue = red + width + 1;
                    int green = (source[red + 1] + source[red + width]) * 257 / 2;
                    rgb[3 * i] = (ushort)(source[red] * 257);
                    rgb[(3 * i) + 1] = (ushort)green;
                    rgb[(3 * i) + 2] = (ushort)(source[blue] * 257);
                }
            }
        }

        private static int Luminance(int r, int g, int b)
        {
            int y = (int)Math.Floor((0.299 * r) + (0.587 * g) + (0.114 * b) + 0.5);
            return Math.Max(0, Math.Min(65535, y));
        }

        /// <summary>
        /// The quantity of one cell scaled to 0..255: S0 from 0..510, S1 and S2 from -255..255,
        /// DoLP from 0..1 and AoP from -90°..90°.
        /// </summary>
        private static double PolarizationLevel(PolarizationAlgorithm algorithm, double i0, double i45, double i90, double i135)
        {
            double s0 = (i0 + i45 + i90 + i135) / 2.0;
            double s1 = i0 - i90;
            double s2 = i45 - i135;
            switch (algorithm)
            {
                case PolarizationAlgorithm.S0:
                case PolarizationAlgorithm.HS0:
                    return s0 / 2.0;
                case PolarizationAlgorithm.S1:
                case PolarizationAlgorithm.HS1:
                    return (s1 + 255.0) / 2.0;
                case PolarizationAlgorithm.S2:
                case PolarizationAlgorithm.HS2:
                    return (s2 + 255.0) / 2.0;
                case PolarizationAlgorithm.DoLP:
                case PolarizationAlgorithm.RDoLP:
                    return s0 <= 0 ? 0.0 : 255.0 * Math.Min(1.0, Math.Sqrt((s1 * s1) + (s2 * s2)) / s0);
                default:
                    double degrees = 0.5 * Math.Atan2(s2, s1) * 180.0 / Math.PI;
                    return 255.0 * (degrees + 90.0) / 180.0;
            }
        }

        /// <summary>Blue through cyan, green and yellow to red, written as BGRa.</summary>
        private static void HeatmapColor(double fraction, byte[] output, uint index)
        {
            double t = Math.Max(0.0, Math.Min(1.0, fraction));
            output[index] = ToByte(255.0 * Clamp01(1.5 - Math.Abs((4.0 * t) - 1.0)));
            output[index + 1] = ToByte(255.0 * Clamp01(1.5 - Math.Abs((4.0 * t) - 2.0)));
            output[index + 2] = ToByte(255.0 * Clamp01(1.5 - Math.Abs((4.0 * t) - 3.0)));
            output[index + 3] = 255;
        }

        private static double Clamp01(double value)
        {
            return Math.Max(0.0, Math.Min(1.0, value));
        }

        private static byte ToByte(double value)
        {
            return (byte)Math.Max(0.0, Math.Min(255.0, Math.Floor(value + 0.5)));
        }
    }
}
