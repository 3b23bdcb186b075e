/*
 * Builds its whole visual tree in code: a docked layout with the two messages at top and bottom
 * and a ring area filling the rest, where a grey full-circle track, a blue arc path and the
 * percentage text share one grid cell. All three setters and the ring area's SizeChanged call one
 * Redraw. Redraw clamps the value, updates the three texts, sizes the track to the smaller side of
 * the ring area and builds the arc geometry from the clamped percent. It reads ActualWidth and
 * ActualHeight, so before the first layout pass it only sets the texts and collapses the ring.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// A progress ring with a message above and below it. The ring shows Value (0-100) as an arc
    /// that starts at the top and runs clockwise, with the percentage in its middle. It redraws
    /// when Value or a message changes and when its size changes.
    /// </summary>
    internal class CircularProgressBar : UserControl
    {
        /// <summary>
        /// Used for both strokes and subtracted once from the smaller side, so the centred stroke
        /// stays inside the ring area; for a 200 by 120 area the radius is (120 - 10) / 2 = 55 and
        /// the track is 120 by 120 around (100, 60).
        /// </summary>
        private const double RingThickness = 10.0;

        private readonly TextBlock _topText;
        private readonly TextBlock _bottomText;
        private readonly TextBlock _percentText;
        private readonly Grid _ringArea;
        private readonly Ellipse _track;
        private readonly Path _arc;

        private double _value;
        private string _topMessage = "";
        private string _bottomMessage = "";

        public CircularProgressBar()
        {
            _topText = new TextBlock();
            _topText.HorizontalAlignment = HorizontalAlignment.Center;
            _topText.TextAlignment = TextAlignment.Center;
            _topText.TextWrapping = TextWrapping.Wrap;
            _topText.FontWeight = FontWeights.Bold;
            _topText.Margin = new Thickness(5);

            _bottomText = new TextBlock();
            _bottomText.HorizontalAlignment = HorizontalAlignment.Center;
            _bottomText.TextAlignment = TextAlignment.Center;
            _bottomText.TextWrapping = TextWrapping.Wrap;
            _bottomText.Margin = new Thickness(5);

            _percentText = new TextBlock();
            _percentText.HorizontalAlignment = HorizontalAlignment.Center;
            _percentText.VerticalAlignment = VerticalAlignment.Center;
            _percentText.FontSize = 16;

            _track = new Ellipse();
            _track.Stroke = Brushes.LightGray;
            _track.StrokeThickness = RingThickness;
            _track.HorizontalAlignment = HorizontalAlignment.Center;
            _track.VerticalAlignment = VerticalAlignment.Center;

            _arc = new Path();
            _arc.Stroke = Brushes.SteelBlue;
            _arc.StrokeThickness = RingThickness;
            _arc.StrokeStartLineCap = PenLineCap.Round;
            _arc.StrokeEndLineCap = PenLineCap.Round;

            _ringArea = new Grid();
            // Keeps the ring from collapsing when the messages take most of the height: with 60
            // the radius is at least (60 - 10) / 2 = 25 unless the width is smaller.
            _ringArea.MinHeight = 60;
            _ringArea.Children.Add(_track);
            _ringArea.Children.Add(_arc);
            _ringArea.Children.Add(_percentText);
            // The arc geometry uses absolute coordinates from the area's size, so it has to be
            // rebuilt whenever that size changes.
            _ringArea.SizeChanged += (sender, e) => Redraw();

            DockPanel layout = new DockPanel();
            layout.LastChildFill = true;
            DockPanel.SetDock(_topText, Dock.Top);
            DockPanel.SetDock(_bottomText, Dock.Bottom);
            layout.Children.Add(_topText);
            layout.Children.Add(_bottomText);
            // LastChildFill gives the remaining space to the last child added, so _ringArea has to
            // come after the two docked texts.
            layout.Children.Add(_ringArea);

            Content = layout;
            // At this point ActualWidth and ActualHeight are 0, so this call sets the texts to the
            // defaults and 0% and collapses the track; the first SizeChanged draws the ring.
            Redraw();
        }

        /// <summary>
        /// Progress in percent. Values outside 0-100 are drawn as 0 or 100.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set
            {
                // Stored unclamped, so the getter returns what was set; only Redraw clamps.
                _value = value;
                Redraw();
            }
        }

        public string TopMessage
        {
            get { return _topMessage; }
            set
            {
                _topMessage = value ?? "";
                Redraw();
            }
        }

        public string BottomMessage
        {
            get { return _bottomMessage; }
            set
            {
                _bottomMessage = value ?? "";
                Redraw();
            }
        }

        private void Redraw()
        {
            // Clamps for drawing only: -5 draws as 0 and 150 as 100.
            double percent = Math.Max(0.0, Math.Min(100.0, _value));

            _topText.Text = _topMessage;
            _bottomText.Text = _bottomMessage;
            // Floor, so 99.7 shows 99% and the text reads 100% only when the full ring is drawn.
            _percentText.Text = String.Format("{0:0}%", Math.Floor(percent));

            double width = _ringArea.ActualWidth;
            double height = _ringArea.ActualHeight;
            double radius = (Math.Min(width, height) - RingThickness) / 2.0;
            // The radius is zero or negative when the smaller side is 10 or less, which includes
            // the time before the first layout.
            if (radius <= 0)
            {
                _arc.Data = null;
                _track.Width = 0;
                _track.Height = 0;
                return;
            }

            _track.Width = 2 * radius + RingThickness;
            _track.Height = 2 * radius + RingThickness;

            // At 0 percent only the grey track is shown.
            if (percent <= 0)
            {
                _arc.Data = null;
                return;
            }

            Point center = new Point(width / 2.0, height / 2.0);
            if (percent >= 100)
            {
                // An arc segment cannot close on itself, so a full ring is drawn as an ellipse.
                _arc.Data = new EllipseGeometry(center, radius, radius);
                return;
            }

            // 0 degrees at the top, growing clockwise.
            double angle = 360.0 * percent / 100.0;
            // For 25 percent the angle is 90, so the arc runs from the top to (cx + r, cy) on the
            // right side.
            Point start = PointOnCircle(center, radius, 0.0);
            Point end = PointOnCircle(center, radius, angle);

            PathFigure figure = new PathFigure();
            figure.StartPoint = start;
            figure.IsClosed = false;
            // isLargeArc has to be true past 180 degrees: for 75 percent (270 degrees) a small arc
            // would cover only 90 degrees, on a circle mirrored across the chord. The last
            // argument makes the segment stroked.
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0.0, angle > 180.0, SweepDirection.Clockwise, true));

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            _arc.Data = geometry;
        }

        private static Point PointOnCircle(Point center, double radius, double angleFromTop)
        {
            double radians = angleFromTop * Math.PI / 180.0;
            // Sin for x and minus Cos for y put 0 degrees at the top and turn clockwise on screen,
            // where y grows downward: 90 gives (cx + r, cy) and 180 gives (cx, cy + r).
            return new Point(center.X + radius * Math.Sin(radians), center.Y - radius * Math.Cos(radians));
        }
    }
}
