/*
 * A worker thread calls UpdateCameraImage, which tries the raw image first and falls back to the
 * displayed bitmap when ComputeFromRaw returns null. It then swaps in new bin arrays and a
 * description under one lock and posts an Invalidate to the control's thread. OnPaint copies that
 * pair under the same lock and draws every channel against the single largest count. Each frame
 * builds new arrays, so the stored ones are replaced, not changed. Cleanup sets a flag that makes
 * later frames return at once, then empties the bins.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using log4net;

namespace SpinnakerNET.GUI.WinFormControls
{
    /// <summary>
    /// Histogram of the displayed frame: 256 bins per channel (one channel for mono data, red,
    /// green and blue otherwise). Frames arrive on a worker thread; the bins are computed there
    /// and the control repaints on its own thread.
    /// </summary>
    internal class HistogramControlInternal : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HistogramControlInternal));

        /// <summary>
        /// 256 bins cover every byte value, so a byte read from a pixel is used as a bin index
        /// directly.
        /// </summary>
        internal const int BinCount = 256;

        private static readonly Color[] MonoColors = { Color.DimGray };
        /// <summary>
        /// The colours follow the order of the bins: red, green, blue.
        /// </summary>
        private static readonly Color[] RgbColors = { Color.Red, Color.Green, Color.Blue };

        private readonly object _lock = new object();
        /// <summary>
        /// An empty channel list leaves max at 0 in OnPaint, so before the first frame only the
        /// frame and labels are drawn.
        /// </summary>
        private int[][] _bins = new int[0][];
        private string _description = "No image";
        /// <summary>
        /// The flag is volatile because Cleanup sets it on one thread while the worker thread reads
        /// it.
        /// </summary>
        private volatile bool _cleanedUp;

        public HistogramControlInternal()
        {
            DoubleBuffered = true;
            // The plot is scaled to the client size, so a resize has to repaint the whole control.
            ResizeRedraw = true;
            BackColor = Color.White;
            Size = new Size(420, 260);
        }

        /// <summary>
        /// The latest bins, one array of <see cref="BinCount"/> counts per channel (red, green,
        /// blue order for colour data).
        /// </summary>
        internal int[][] Bins
        {
            get
            {
                lock (_lock)
                {
                    return _bins;
                }
            }
        }

        /// <summary>
        /// Computes the histogram of a frame and schedules a repaint. The raw image is used when
        /// its pixels are mono or BGR data; otherwise the converted (displayed) bitmap is used.
        /// </summary>
        public void UpdateCameraImage(IManagedImage raw, Bitmap converted)
        {
            if (_cleanedUp)
            {
                return;
            }

            int[][] bins;
            string description;
            try
            {
                bins = ComputeFromRaw(raw);
                if (bins != null)
                {
                    description = string.Format("{0}  {1} x {2}", raw.PixelFormatName, raw.Width, raw.Height);
                }
                else if (converted != null)
                {
                    bins = ComputeFromBitmap(converted);
                    description = string.Format("Displayed image  {0} x {1}", converted.Width, converted.Height);
                }
                else
                {
                    // With neither image usable, the previous histogram stays on screen.
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Warn("Problem computing the histogram.", ex);
                // A failed computation also keeps the previous bins and description.
                return;
            }

            // Both fields are replaced together, so a paint never pairs new bins with an old
            // description.
            lock (_lock)
            {
                _bins = bins;
                _description = description;
            }

            // BeginInvoke needs a window handle; the repaint itself runs later on the control's
            // thread.
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(Invalidate));
                }
                catch (InvalidOperationException)
                {
                    // The handle went away in the meantime; nothing to repaint.
                }
            }
        }

        /// <summary>
        /// Stops taking frames and drops the bins (called when the application shuts down).
        /// </summary>
        public void Cleanup()
        {
            _cleanedUp = true;
            lock (_lock)
            {
                _bins = new int[0][];
                _description = "No image";
            }
        }

        private static unsafe int[][] ComputeFromRaw(IManagedImage raw)
        {
            // A null result sends UpdateCameraImage to the bitmap path.
            if (raw == null || raw.NativeData == null || raw.Width == 0 || raw.Height == 0)
            {
                return null;
            }

            byte* data = raw.NativeData;
            int width = (int)raw.Width;
            int height = (int)raw.Height;
            // Rows are reached through the stride, which can be larger than width times bytes per
            // pixel.
            int stride = (int)raw.Stride;
            switch (raw.PixelFormat)
            {
                case PixelFormatEnums.Mono8:
                case PixelFormatEnums.Raw8:
                    return new[] { ComputeMono(data, width, height, stride, 1) };
                // Starting one byte in and stepping 2 reads only high bytes: the value 4660 is
                // stored low byte first, so data + 1 reads 18 (4660 / 256).
                case PixelFormatEnums.Mono16:
                    // 16-bit little-endian values, binned by their high byte.
                    return new[] { ComputeMono(data + 1, width, height, stride, 2) };
                case PixelFormatEnums.BGR8:
                    return ComputeBgr(data, width, height, stride, 3);
                // The step of 4 skips the fourth byte of each pixel.
                case PixelFormatEnums.BGRa8:
                    return ComputeBgr(data, width, height, stride, 4);
                // Any other format returns null and is binned from the displayed bitmap.
                default:
                    return null;
            }
        }

        private static unsafe int[] ComputeMono(byte* data, int width, int height, int stride, int bytesPerPixel)
        {
            int[] bins = new int[BinCount];
            for (int y = 0; y < height; y++)
            {
                // The long cast keeps y * stride from overflowing int on very tall images.
                byte* pixel = data + (long)y * stride;
                for (int x = 0; x < width; x++, pixel += bytesPerPixel)
                {
                    bins[pixel[0]]++;
                }
            }
            return bins;
        }

        private static unsafe int[][] ComputeBgr(byte* data, int width, int height, int stride, int bytesPerPixel)
        {
            int[] red = new int[BinCount];
            int[] green = new int[BinCount];
            int[] blue = new int[BinCount];
            for (int y = 0; y < height; y++)
            {
                byte* pixel = data + (long)y * stride;
                for (int x = 0; x < width; x++, pixel += bytesPerPixel)
                {
                    // Bytes come in blue, green, red order, but red is returned first so that it
                    // matches RgbColors.
                    blue[pixel[0]]++;
                    green[pixel[1]]++;
                    red[pixel[2]]++;
                }
            }
            return new[] { red, green, blue };
        }

        private static int[][] ComputeFromBitmap(Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            // GDI+ hands out any bitmap as 32-bit BGRA, so one path covers every format.
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                unsafe
                {
                    // In a locked 32-bit ARGB bitmap each pixel is stored as blue, green, red,
                    // alpha bytes, which is the layout ComputeBgr reads.
                    return ComputeBgr((byte*)locked.Scan0, width, height, locked.Stride, 4);
                }
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable when the computation throws.
                bitmap.UnlockBits(locked);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            int[][] bins;
            string description;
            // Only the copy is made under the lock, so the worker thread does not wait while
            // drawing goes on.
            lock (_lock)
            {
                bins = _bins;
                description = _description;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            const int margin = 30;
            // With the default 420 x 260 client size, the plot starts at (30, 10) and is 380 wide
            // and 200 high.
            Rectangle plot = new Rectangle(margin, 10, ClientSize.Width - margin - 10, ClientSize.Height - margin - 30);
            if (plot.Width <= 0 || plot.Height <= 0)
            {
                return;
            }

            g.DrawRectangle(Pens.Black, plot);
            g.DrawString("0", Font, Brushes.Black, plot.Left - 4, plot.Bottom + 2);
            g.DrawString("255", Font, Brushes.Black, plot.Right - 20, plot.Bottom + 2);
            g.DrawString(description, Font, Brushes.Black, plot.Left, ClientSize.Height - 22);

            // One maximum for all channels gives them a shared scale: with max 5000, a count of
            // 2500 is drawn halfway up.
            int max = 0;
            foreach (int[] channel in bins)
            {
                foreach (int count in channel)
                {
                    max = Math.Max(max, count);
                }
            }
            // This also covers empty bins and an all-black frame; only the frame and labels
            // remain.
            if (max == 0)
            {
                return;
            }

            Color[] colors = bins.Length == 1 ? MonoColors : RgbColors;
            for (int c = 0; c < bins.Length; c++)
            {
                PointF[] points = new PointF[BinCount];
                for (int i = 0; i < BinCount; i++)
                {
                    // Bin 0 sits on the left edge and bin 255 on the right; in a 380-wide plot,
                    // bin 128 lands at about 220.7.
                    float x = plot.Left + plot.Width * i / (float)(BinCount - 1);
                    // Screen y grows downward, so counts are measured up from the plot's bottom.
                    float y = plot.Bottom - plot.Height * bins[c][i] / (float)max;
                    points[i] = new PointF(x, y);
                }
                using (Pen pen = new Pen(colors[c % colors.Length], 1.5f))
                {
                    g.DrawLines(pen, points);
                }
            }
        }
    }
}
