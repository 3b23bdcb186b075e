/*
 * Tests the image-side helpers: FrameRateCalculator's window over real elapsed time,
 * StreamInformationTracker's snapshot of reported values, and HistogramControlInternal's
 * per-channel bins for mono, BGR and Bayer frames. The frame-rate test relies on actual sleeps, so
 * its bounds are loose. The histogram tests read Bins after each UpdateCameraImage call, one array
 * per channel indexed by 8-bit value.
 */
using System.Drawing;
using System.Threading;
using SpinnakerNET;
using SpinnakerNET.GenApi;
using SpinnakerNET.GUI.WinFormControls;
using SpinnakerNET.GUI.WPFControls;
using Xunit;

namespace SpinnakerNET.GUI.Tests
{
    public class ImageLogicTests
    {
        [Fact]
        public void FrameRateCoversOnlyTheLastFramesOfTheWindow()
        {
            // A window of three frames; a single update gives a rate of 0.0.
            FrameRateCalculator calculator = new FrameRateCalculator(3);
            calculator.UpdateFrameRate();
            Assert.Equal(0.0, calculator.GetFrameRate());

            // A slow start followed by three quick frames: only the quick ones count (the slow one would give under 5 fps).
            Thread.Sleep(400);
            // Taken after the slow sleep so the elapsed check below covers only the three quick
            // frames.
            double before = calculator.GetElapsedTimeInMilliseconds();
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(10);
                calculator.UpdateFrameRate();
            }

            // Mono's sleep counts whole milliseconds, so each of the three may end up to 1 ms early.
            Assert.True(calculator.GetElapsedTimeInMilliseconds() >= before + 27);
            // Three 10 ms frames come to about 100 fps; the wide range allows for scheduler delay,
            // while anything under 6 would mean the 400 ms gap was still counted.
            Assert.InRange(calculator.GetFrameRate(), 6.0, 120.0);
        }

        [Fact]
        public void StreamInfoIsASnapshotOfTheReportedValues()
        {
            StreamInformationTracker tracker = new StreamInformationTracker();
            ManagedCamera camera = new ManagedCamera(
                new NodeMap(new StringNode("DeviceSerialNumber", "12345"), new StringNode("DeviceModelName", "Model A")),
                new NodeMap());
            tracker.UpdateFrameRates(10, 20, 30);
            tracker.UpdateImageInfo(new ImageInfo { Width = 640, Height = 480, PixelFormat = "Mono8", BPP = 8, FrameId = 7 });
            // Serial and model come from the camera's first node map, which holds those two
            // strings.
            tracker.UpdateInfoData(camera, true);
            tracker.UpdateCursorPositions("X:1 , Y:2 ", "(RGB: 001,002,003)");
            tracker.UpdateZoomLevel("50%");
            tracker.UpdateDisplaySize("(320,240)");

            // Taken before the later updates; the assertions show it keeps the old values while
            // tracker.StreamInfo shows the new ones, so each read of StreamInfo gives its own
            // copy.
            ImageStreamInformation first = tracker.StreamInfo;
            tracker.UpdateFrameRates(11, 21, 31);
            tracker.UpdateZoomLevel("100%");

            // Order matches UpdateFrameRates' arguments: processed 10, displayed 20, received 30.
            Assert.Equal(new double[] { 10, 20, 30 }, new[] { first.ProcessedFrameRate, first.DisplayedFrameRate, first.ReceivedFrameRate });
            Assert.Equal("50%", first.ZoomLevel);
            Assert.Equal(640u, first.ImageWidth);
            Assert.Equal(7ul, first.FrameId);
            Assert.Equal("12345", first.DeviceSerialNumber);
            Assert.Equal("Model A", first.DeviceModelName);
            Assert.Equal("(RGB: 001,002,003)", first.PixelValue);
            Assert.Equal("(320,240)", first.DisplaySize);
            Assert.Equal("100%", tracker.StreamInfo.ZoomLevel);
            Assert.Equal(31.0, tracker.StreamInfo.ReceivedFrameRate);
        }

        [Fact]
        public void HistogramOfAMonoFrameCountsEachValue()
        {
            using (HistogramControlInternal histogram = new HistogramControlInternal())
            using (ManagedImage raw = new ManagedImage(4, 2, PixelFormatEnums.Mono8, new byte[] { 0, 0, 10, 255, 10, 10, 10, 0 }))
            {
                histogram.UpdateCameraImage(raw, raw.bitmap);

                int[][] bins = histogram.Bins;
                // Mono data gives a single channel.
                Assert.Single(bins);
                Assert.Equal(3, bins[0][0]);
                Assert.Equal(4, bins[0][10]);
                Assert.Equal(1, bins[0][255]);
                Assert.Equal(8, System.Linq.Enumerable.Sum(bins[0]));
            }
        }

        [Fact]
        public void HistogramOfColourDataGivesRedGreenBlueFromRawOrDisplayedPixels()
        {
            using (HistogramControlInternal histogram = new HistogramControlInternal())
            {
                // BGR8 raw data: one pixel with blue 1, green 2, red 3.
                using (ManagedImage raw = new ManagedImage(1, 1, PixelFormatEnums.BGR8, new byte[] { 1, 2, 3 }))
                {
                    // No display bitmap is passed: BGR8 raw data is read directly.
                    histogram.UpdateCameraImage(raw, null);
                }
                int[][] bins = histogram.Bins;
                Assert.Equal(3, bins.Length);
                // Channels come red, green, blue: red 3 in bins[0], green 2 in bins[1], blue 1 in
                // bins[2], each counted once.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { bins[0][3], bins[1][2], bins[2][1] });

                // Bayer raw data cannot be read as colour, so the displayed bitmap is used.
                using (ManagedImage bayer = new ManagedImage(2, 1, PixelFormatEnums.BayerRG8, new byte[] { 9, 9 }))
                using (Bitmap displayed = new Bitmap(2, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    // Both pixels share red 200 and blue 50 but differ in green (100 and 0), so
                    // red and blue get two counts each and green splits one and one.
                    displayed.SetPixel(0, 0, Color.FromArgb(200, 100, 50));
                    displayed.SetPixel(1, 0, Color.FromArgb(200, 0, 50));
                    histogram.UpdateCameraImage(bayer, displayed);
                }
                bins = histogram.Bins;
                Assert.Equal(2, bins[0][200]);
                Assert.Equal(1, bins[1][100]);
                Assert.Equal(1, bins[1][0]);
                Assert.Equal(2, bins[2][50]);
            }
        }
    }
}
