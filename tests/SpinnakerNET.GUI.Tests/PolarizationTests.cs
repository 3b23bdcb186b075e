/*
 * Tests Polarization.GetPolarizationImage for each PolarizationMethod on small Polarized8 and
 * BayerRGPolarized8 frames. Make builds a Polarization for one method and sensor type, Ramp gives
 * frames whose values encode position, and Bytes and Grey copy the destination's native buffer so
 * results compare byte for byte. Mono DoLP, AoP and Stokes heatmap results are compared against
 * ExtractPolarization on the same source, while grey and colour-sensor results are checked against
 * values worked out from Cells. The last test reads the private _polarizedImage field by
 * reflection to check that each frame disposes the previous derived image.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SpinnakerNET;
using SpinnakerNET.GUI;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class PolarizationTests
    {
        // A 4×4 sensor of four 2×2 cells [90° 45° / 135° 0°]:
        // A (0,0): 0 100 / 100 200  -> S0 200, S1 200, S2 0,    DoLP 1,   AoP 0°
        // B (1,0): 50 100 / 100 150 -> S0 200, S1 100, S2 0,    DoLP 0.5, AoP 0°
        // C (0,1): 100 200 / 0 100  -> S0 200, S1 0,   S2 200,  DoLP 1,   AoP 45°
        // D (1,1): 100 0 / 200 100  -> S0 200, S1 0,   S2 -200, DoLP 1,   AoP -45°
        private static readonly byte[] Cells =
        {
            0, 100, 50, 100,
            100, 200, 100, 150,
            100, 200, 100, 0,
            0, 100, 200, 100,
        };

        /// <summary>
        /// Defaults to mono support; colour tests pass POLARSUPPORT_COLOR.
        /// </summary>
        private static Polarization Make(PolarizationMethod method, PolarizationSupport support = PolarizationSupport.POLARSUPPORT_MONO)
        {
            return new Polarization { PolarizationSupport = support, PolarizationMethod = method };
        }

        // Pixel value 10*y + x.
        private static ManagedImage Ramp(uint width, uint height)
        {
            // Index i lies at y = i / width, x = i % width; with width 4, index 6 is y 1, x 2,
            // giving 12.
            byte[] pixels = Enumerable.Range(0, (int)(width * height)).Select(i => (byte)((10 * (i / (int)width)) + (i % (int)width))).ToArray();
            return new ManagedImage(width, height, PixelFormatEnums.Polarized8, pixels);
        }

        /// <summary>
        /// NativeData is a pointer, cast to IntPtr so Marshal.Copy can take DataSize bytes from it.
        /// </summary>
        private static unsafe byte[] Bytes(IManagedImage image)
        {
            byte[] bytes = new byte[image.DataSize];
            Marshal.Copy((IntPtr)image.NativeData, bytes, 0, bytes.Length);
            return bytes;
        }

        // One channel of a BGR8 image, which Polarization's grey results fill equally.
        private static byte[] Grey(IManagedImage image)
        {
            // Keeps bytes at offsets 0, 3, 6 and so on, one byte of each BGR pixel.
            Assert.Equal(PixelFormatEnums.BGR8, image.PixelFormat);
            return Bytes(image).Where((b, i) => i % 3 == 0).ToArray();
        }

        [Fact]
        public void QuadView_GathersEachAngleIntoItsQuadrant()
        {
            ManagedImage dest = new ManagedImage();
            // Ramp(4,4) holds 0–3, 10–13, 20–23, 30–33; samples at even x and even y (0, 2 / 20,
            // 22) fill the top-left quadrant, odd x even y the top-right, even x odd y the
            // bottom-left, odd x odd y the bottom-right.
            Make(PolarizationMethod.POLAR_QUAD).GetPolarizationImage(Ramp(4, 4), dest);

            Assert.Equal(new byte[] { 0, 2, 1, 3, 20, 22, 21, 23, 10, 12, 11, 13, 30, 32, 31, 33 }, Grey(dest));
        }

        [Fact]
        public void GlareReduction_KeepsTheDarkestSampleOfEachCell()
        {
            // Two cells: 9, 8 / 5, 4 has minimum 4 and 7, 6 / 3, 2 has minimum 2; the output is
            // half size, 2×1.
            ManagedImage source = new ManagedImage(4, 2, PixelFormatEnums.Polarized8, new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 });
            ManagedImage dest = new ManagedImage();
            Make(PolarizationMethod.POLAR_GLARE_REDUCTION).GetPolarizationImage(source, dest);

            Assert.Equal(2u, dest.Width);
            Assert.Equal(1u, dest.Height);
            Assert.Equal(new byte[] { 4, 2 }, Grey(dest));
        }

        [Theory]
        [InlineData((int)PolarizationMethod.POLAR_QUAD, 5u, new byte[] { 0, 2, 1, 3, 0, 20, 22, 21, 23, 0, 10, 12, 11, 13, 0, 30, 32, 31, 33, 0 })]
        [InlineData((int)PolarizationMethod.POLAR_GLARE_REDUCTION, 2u, new byte[] { 0, 2, 20, 22 })]
        public void OddWidth_ReadsEveryCellRowFromItsOwnSourceRows(int method, uint width, byte[] expected)
        {
            ManagedImage dest = new ManagedImage();
            // Ramp(5,4) has width 5, so row 1 starts at index 5, not 4; quad view keeps width 5
            // with 0 in the unpaired fifth column, and glare reduction gives two cells per row:
            // minima 0, 2 from rows 0–1 and 20, 22 from rows 2–3.
            Make((PolarizationMethod)method).GetPolarizationImage(Ramp(5, 4), dest);

            Assert.Equal(width, dest.Width);
            Assert.Equal(expected, Grey(dest));
        }

        [Fact]
        public void GlareReduction_ColourSensor_DemosaicsTheDarkestSamples()
        {
            // The default colour processing is global, so finally restores it even if the call
            // throws; nearest neighbour makes the demosaiced values predictable.
            ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.NEAREST_NEIGHBOR);
            // Cell minima 10, 20 / 40, 60 form one RGGB cell.
            ManagedImage source = new ManagedImage(4, 4, PixelFormatEnums.BayerRGPolarized8, new byte[]
            {
                10, 90, 20, 90,
                90, 90, 90, 90,
                40, 90, 60, 90,
                90, 90, 90, 90,
            });
            ManagedImage dest = new ManagedImage();
            try
            {
                Make(PolarizationMethod.POLAR_GLARE_REDUCTION, PolarizationSupport.POLARSUPPORT_COLOR).GetPolarizationImage(source, dest);
            }
            finally
            {
                ManagedImage.SetDefaultColorProcessing(ColorProcessingAlgorithm.DEFAULT);
            }

            Assert.Equal(PixelFormatEnums.BGR8, dest.PixelFormat);
            // In the RGGB cell red is 10, greens 20 and 40, blue 60; BGR gives 60, then green 30,
            // the mean of 20 and 40, then 10.
            Assert.Equal(new byte[] { 60, 30, 10 }, Bytes(dest).Take(3).ToArray());
        }

        /// <summary>
        /// Cell values follow the Cells table: DoLP 1 gives 255 and 0.5 gives 128; AoP 0° gives
        /// 128, 45° gives 191 and -45° gives 64.
        /// </summary>
        [Theory]
        [InlineData((int)PolarizationMethod.POLAR_DOLP, false, new byte[] { 255, 128, 255, 255 })]
        [InlineData((int)PolarizationMethod.POLAR_AOP, false, new byte[] { 128, 128, 191, 64 })]
        [InlineData((int)PolarizationMethod.POLAR_DOLP_FULL, true, new byte[] { 255, 128, 255, 255 })]
        [InlineData((int)PolarizationMethod.POLAR_AOP_FULL, true, new byte[] { 128, 128, 191, 64 })]
        public void DolpAop_ColourSensor_ConvertsTheGreyQuantityToBgr(int method, bool full, byte[] cellValues)
        {
            ManagedImage source = new ManagedImage(4, 4, PixelFormatEnums.BayerRGPolarized8, Cells);
            ManagedImage dest = new ManagedImage();
            Make((PolarizationMethod)method, PolarizationSupport.POLARSUPPORT_COLOR).GetPolarizationImage(source, dest);

            // Reduced resolution gives one pixel per 2×2 cell, 2×2 for this sensor; full
            // resolution keeps 4×4.
            int size = full ? 4 : 2;
            // Maps each output pixel to its cell: with size 4, i = 6 is row 1, column 2, giving
            // cell index 2·0 + 1 = 1 (B); with size 2, i = 2 gives 2·1 + 0 = 2 (C).
            byte[] expected = Enumerable.Range(0, size * size).Select(i => cellValues[(2 * ((i / size) * 2 / size)) + ((i % size) * 2 / size)]).ToArray();
            Assert.Equal((uint)size, dest.Width);
            Assert.Equal(expected, Grey(dest));
        }

        [Theory]
        [InlineData((int)PolarizationMethod.POLAR_DOLP, PolarizationAlgorithm.RDoLP, PolarizationResolution.ReducedResolution)]
        [InlineData((int)PolarizationMethod.POLAR_AOP, PolarizationAlgorithm.RAoP, PolarizationResolution.ReducedResolution)]
        [InlineData((int)PolarizationMethod.POLAR_DOLP_FULL, PolarizationAlgorithm.RDoLP, PolarizationResolution.FullResolution)]
        [InlineData((int)PolarizationMethod.POLAR_AOP_FULL, PolarizationAlgorithm.RAoP, PolarizationResolution.FullResolution)]
        public void DolpAop_MonoSensor_CopiesTheHeatmapUnconverted(int method, PolarizationAlgorithm algorithm, PolarizationResolution resolution)
        {
            ManagedImage source = new ManagedImage(4, 4, PixelFormatEnums.Polarized8, Cells);
            ManagedImage dest = new ManagedImage();
            // On a mono sensor the output must equal ExtractPolarization's byte for byte and keep
            // its pixel format, so no BGR conversion takes place.
            Make((PolarizationMethod)method).GetPolarizationImage(source, dest);

            IManagedImage heatmap = source.ExtractPolarization(algorithm, resolution);
            Assert.Equal(heatmap.PixelFormat, dest.PixelFormat);
            Assert.Equal(heatmap.Width, dest.Width);
            Assert.Equal(Bytes(heatmap), Bytes(dest));
        }

        [Fact]
        public void StokesGrayscale_PutsS0S1S2SideBySide()
        {
            ManagedImage dest = new ManagedImage();
            Make(PolarizationMethod.POLAR_STOKES_GRAYSCALE).GetPolarizationImage(new ManagedImage(4, 4, PixelFormatEnums.Polarized8, Cells), dest);

            // S0, S1 and S2 are each 2×2, side by side, giving width 6 and height 2.
            Assert.Equal(6u, dest.Width);
            Assert.Equal(2u, dest.Height);
            // The bytes equal S0/2 for S0 and 128 plus half the value for S1 and S2: A's S1 200
            // gives 228, B's S1 100 gives 178, D's S2 -200 gives 28.
            Assert.Equal(new byte[] { 100, 100, 228, 178, 128, 128, 100, 100, 128, 128, 228, 28 }, Grey(dest));
        }

        [Fact]
        public void StokesHeatmap_PutsMultiByteComponentRowsSideBySide()
        {
            ManagedImage source = new ManagedImage(4, 4, PixelFormatEnums.Polarized8, Cells);
            ManagedImage dest = new ManagedImage();
            Make(PolarizationMethod.POLAR_STOKES_HEATMAP).GetPolarizationImage(source, dest);

            byte[][] parts = new[] { PolarizationAlgorithm.HS0, PolarizationAlgorithm.HS1, PolarizationAlgorithm.HS2 }
                .Select(a => Bytes(source.ExtractPolarization(a, PolarizationResolution.ReducedResolution))).ToArray();
            // Each part has two rows, so stride is one row's byte count; expected takes row r of
            // HS0, HS1, HS2 in turn.
            int stride = parts[0].Length / 2;
            byte[] expected = Enumerable.Range(0, 2).SelectMany(row => parts.SelectMany(p => p.Skip(row * stride).Take(stride))).ToArray();
            // BGRa8, four bytes per pixel, across three 2-wide parts.
            Assert.Equal(PixelFormatEnums.BGRa8, dest.PixelFormat);
            Assert.Equal(6u, dest.Width);
            Assert.Equal(expected, Bytes(dest));
        }

        [Fact]
        public void Off_ConvertsTheRawFrameToBgr()
        {
            ManagedImage dest = new ManagedImage();
            Make(PolarizationMethod.POLAR_OFF).GetPolarizationImage(new ManagedImage(4, 4, PixelFormatEnums.Polarized8, Cells), dest);

            // POLAR_OFF only converts the raw frame to BGR, so the grey channel equals Cells.
            Assert.Equal(Cells, Grey(dest));
        }

        [Fact]
        public void UnknownMethod_Throws()
        {
            // A method value outside the handled ones raises SpinnakerException.
            Assert.Throws<SpinnakerException>(() => Make((PolarizationMethod)99).GetPolarizationImage(Ramp(4, 4), new ManagedImage()));
        }

        [Fact]
        public void NextFrame_DisposesAndReplacesTheDerivedImage()
        {
            Polarization polarization = Make(PolarizationMethod.POLAR_GLARE_REDUCTION);
            FieldInfo derived = typeof(Polarization).GetField("_polarizedImage", BindingFlags.NonPublic | BindingFlags.Instance);
            ManagedImage dest = new ManagedImage();
            polarization.GetPolarizationImage(new ManagedImage(2, 2, PixelFormatEnums.Polarized8, new byte[] { 5, 6, 7, 8 }), dest);
            IManagedImage first = (IManagedImage)derived.GetValue(polarization);

            polarization.GetPolarizationImage(new ManagedImage(2, 2, PixelFormatEnums.Polarized8, new byte[] { 9, 3, 7, 8 }), dest);

            // The second frame replaces the field, and the first image's DataSize of 0 shows it
            // was disposed.
            Assert.NotSame(first, derived.GetValue(polarization));
            Assert.Equal(0ul, first.DataSize);
            // The second frame's only cell, 9, 3 / 7, 8, has minimum 3.
            Assert.Equal(new byte[] { 3 }, Grey(dest));
        }
    }
}
