/*
 * Draws a calibration linearity chart by hand in OnRender. Each hit's load cell total goes on the
 * horizontal axis and its tonnage monitor total on the vertical axis. Both axes share one maximum,
 * so the dashed diagonal from the bottom-left to the top-right corner is the line where the two
 * totals are equal. OnRender filters and sorts the hits, derives the shared maximum through
 * GetMaximumValue and RoundAxisMaximum, then calls the drawing helpers from back to front. Every
 * text element goes through CreateFormattedText, which takes its DPI scale from the application's
 * main window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ForceView.Models;

namespace ForceView.Controls
{
    public sealed class LinearityPlotControl : FrameworkElement
    {
        /// <summary>
        /// Margins in device-independent units between the control edge and the plot area; the left
        /// and bottom ones are wider to leave room for tick labels and axis titles.
        /// </summary>
        private const double PlotLeft = 72.0;
        private const double PlotTop = 25.0;
        private const double PlotRight = 30.0;
        private const double PlotBottom = 62.0;
        /// <summary>
        /// Number of intervals on each axis, giving TickCount + 1 grid lines and labels per axis,
        /// from 0 up to the maximum.
        /// </summary>
        private const int TickCount = 5;

        private static readonly Typeface NormalTypeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);

        private static readonly Typeface BoldTypeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        /// <summary>
        /// Never null, because the Hits setter replaces a null assignment with an empty list.
        /// </summary>
        private IList<CalibrationHitRecord> _hits = new List<CalibrationHitRecord>();

        public LinearityPlotControl()
        {
            SnapsToDevicePixels = true;
        }

        public IList<CalibrationHitRecord> Hits
        {
            get
            {
                return _hits;
            }

            set
            {
                // Only assignment triggers a redraw; adding to or removing from the current list
                // in place is not observed by the control.
                _hits = value ?? new List<CalibrationHitRecord>();
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            double width = ActualWidth;
            double height = ActualHeight;

            // Below 100 in either dimension nothing is drawn, not even the background.
            if (width < 100.0 || height < 100.0)
            {
                return;
            }

            Brush backgroundBrush = Brushes.White;
            Pen borderPen = new Pen(Brushes.Gray, 1.0);
            drawingContext.DrawRectangle(
                backgroundBrush,
                borderPen,
                new Rect(0.0, 0.0, width, height));

            // The Math.Max floors keep the plot area at least 1 unit wide and tall. A 101-wide
            // control minus the 72 and 30 margins would otherwise give a negative width, which the
            // Rect constructor rejects.
            Rect plotArea = new Rect(
                PlotLeft,
                PlotTop,
                Math.Max(1.0, width - PlotLeft - PlotRight),
                Math.Max(1.0, height - PlotTop - PlotBottom));

            // Hits with NaN or infinite totals are dropped. The rest are ordered by load cell
            // total, so the connecting line in DrawRecordedHits runs left to right rather than in
            // hit order.
            List<CalibrationHitRecord> validHits = _hits
                .Where(IsValidHit)
                .OrderBy(hit => hit.LoadCellTotal)
                .ToList();

            // Computed from the filtered hits only, so a non-finite total cannot reach the axis
            // scale.
            double maximumValue = GetMaximumValue(validHits);

            // Order matters: the grid goes first, then the axes, ideal line and hits on top of it,
            // with the no-data message drawn last over everything.
            DrawGrid(drawingContext, plotArea, maximumValue);
            DrawAxes(drawingContext, plotArea, maximumValue);
            DrawIdealLine(drawingContext, plotArea);
            DrawRecordedHits(drawingContext, plotArea, maximumValue, validHits);
            DrawAxisTitles(drawingContext, plotArea);

            if (validHits.Count == 0)
            {
                DrawNoDataMessage(drawingContext, plotArea);
            }
        }

        /// <summary>
        /// A hit qualifies when it is non-null and both totals are finite; negative totals pass
        /// here and are clamped onto the axes in ConvertToPoint.
        /// </summary>
        private static bool IsValidHit(CalibrationHitRecord hit)
        {
            if (hit == null)
            {
                return false;
            }

            return !double.IsNaN(hit.LoadCellTotal)
                && !double.IsInfinity(hit.LoadCellTotal)
                && !double.IsNaN(hit.MonitorTotal)
                && !double.IsInfinity(hit.MonitorTotal);
        }

        /// <summary>
        /// Returns the largest load cell or monitor total, padded by 10% and rounded up to a tidy
        /// value. With no hits, or only zero or negative totals, it falls back to 100. For example,
        /// a largest total of 437 becomes 480.7, which RoundAxisMaximum turns into 500.
        /// </summary>
        private static double GetMaximumValue(IList<CalibrationHitRecord> hits)
        {
            double maximum = 0.0;

            if (hits != null)
            {
                foreach (CalibrationHitRecord hit in hits)
                {
                    maximum = Math.Max(maximum, hit.LoadCellTotal);
                    maximum = Math.Max(maximum, hit.MonitorTotal);
                }
            }

            if (maximum <= 0.0)
            {
                return 100.0;
            }

            maximum *= 1.10;
            return RoundAxisMaximum(maximum);
        }

        /// <summary>
        /// Rounds up to the next of 1, 1.25, 1.5, 2, 2.5, 5 or 10 times a power of ten. For
        /// example, 480.7 has magnitude 100 and normalized value 4.807, which falls in the 5.0 band
        /// and gives 500. Likewise, 2600 normalizes to 2.6 and rounds to 5000.
        /// </summary>
        private static double RoundAxisMaximum(double value)
        {
            if (value <= 0.0)
            {
                return 100.0;
            }

            // normalized lies from 1 up to but excluding 10, so the bands below cover every case,
            // and the final else takes everything above 5.
            double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(value)));
            double normalized = value / magnitude;

            double rounded;

            if (normalized <= 1.0)
            {
                rounded = 1.0;
            }
            else if (normalized <= 1.25)
            {
                rounded = 1.25;
            }
            else if (normalized <= 1.50)
            {
                rounded = 1.50;
            }
            else if (normalized <= 2.0)
            {
                rounded = 2.0;
            }
            else if (normalized <= 2.5)
            {
                rounded = 2.5;
            }
            else if (normalized <= 5.0)
            {
                rounded = 5.0;
            }
            else
            {
                rounded = 10.0;
            }

            return rounded * magnitude;
        }

        private static void DrawGrid(
            DrawingContext drawingContext,
            Rect plotArea,
            double maximumValue)
        {
            Pen gridPen = new Pen(
                new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                1.0);

            // Spacing uses fractions of the plot size rather than data values, so grid lines stay
            // evenly spaced whatever the maximum. Tick 0 and tick TickCount land on the plot
            // edges.
            for (int tickIndex = 0; tickIndex <= TickCount; tickIndex++)
            {
                double fraction = tickIndex / (double)TickCount;

                double x = plotArea.Left + (fraction * plotArea.Width);
                double y = plotArea.Bottom - (fraction * plotArea.Height);

                drawingContext.DrawLine(
                    gridPen,
                    new Point(x, plotArea.Top),
                    new Point(x, plotArea.Bottom));

                drawingContext.DrawLine(
                    gridPen,
                    new Point(plotArea.Left, y),
                    new Point(plotArea.Right, y));
            }
        }

        private static void DrawAxes(
            DrawingContext drawingContext,
            Rect plotArea,
            double maximumValue)
        {
            Pen axisPen = new Pen(Brushes.Black, 1.5);

            drawingContext.DrawLine(
                axisPen,
                new Point(plotArea.Left, plotArea.Bottom),
                new Point(plotArea.Right, plotArea.Bottom));

            drawingContext.DrawLine(
                axisPen,
                new Point(plotArea.Left, plotArea.Top),
                new Point(plotArea.Left, plotArea.Bottom));

            // Each tick carries the same value on both axes because they share maximumValue; with
            // a maximum of 500 the labels read 0, 100, 200, 300, 400 and 500.
            for (int tickIndex = 0; tickIndex <= TickCount; tickIndex++)
            {
                double fraction = tickIndex / (double)TickCount;
                double value = fraction * maximumValue;

                string text = FormatAxisValue(value);

                double x = plotArea.Left + (fraction * plotArea.Width);
                double y = plotArea.Bottom - (fraction * plotArea.Height);

                FormattedText bottomLabel = CreateFormattedText(
                    text,
                    NormalTypeface,
                    12.0,
                    Brushes.Black);

                // Bottom labels are centred under their tick; left labels end 8 units left of the
                // axis and are centred vertically on theirs.
                drawingContext.DrawText(
                    bottomLabel,
                    new Point(
                        x - (bottomLabel.Width / 2.0),
                        plotArea.Bottom + 7.0));

                FormattedText leftLabel = CreateFormattedText(
                    text,
                    NormalTypeface,
                    12.0,
                    Brushes.Black);

                drawingContext.DrawText(
                    leftLabel,
                    new Point(
                        plotArea.Left - leftLabel.Width - 8.0,
                        y - (leftLabel.Height / 2.0)));
            }
        }

        private static void DrawIdealLine(
            DrawingContext drawingContext,
            Rect plotArea)
        {
            Pen idealPen = new Pen(Brushes.DarkRed, 2.0)
            {
                DashStyle = DashStyles.Dash
            };

            // A straight corner-to-corner line is the y = x reference only because ConvertToPoint
            // scales both totals by the same maximum.
            drawingContext.DrawLine(
                idealPen,
                new Point(plotArea.Left, plotArea.Bottom),
                new Point(plotArea.Right, plotArea.Top));
        }

        /// <summary>
        /// Plots hits in the order given, which OnRender has sorted by load cell total. Each point
        /// is joined to the previous one and labelled with its hit number to its upper right. The
        /// segment into a point is drawn before its marker, so the dot covers the end of that
        /// segment.
        /// </summary>
        private static void DrawRecordedHits(
            DrawingContext drawingContext,
            Rect plotArea,
            double maximumValue,
            IList<CalibrationHitRecord> hits)
        {
            if (hits == null || hits.Count == 0)
            {
                return;
            }

            Pen lineBetweenHitsPen = new Pen(Brushes.DarkBlue, 2.0);
            Brush markerBrush = Brushes.DarkBlue;

            // Null until the first hit, so no segment is drawn for the first point.
            Point? previousPoint = null;

            foreach (CalibrationHitRecord hit in hits)
            {
                Point currentPoint = ConvertToPoint(
                    plotArea,
                    maximumValue,
                    hit.LoadCellTotal,
                    hit.MonitorTotal);

                if (previousPoint.HasValue)
                {
                    drawingContext.DrawLine(
                        lineBetweenHitsPen,
                        previousPoint.Value,
                        currentPoint);
                }

                drawingContext.DrawEllipse(
                    markerBrush,
                    new Pen(Brushes.White, 1.0),
                    currentPoint,
                    5.5,
                    5.5);

                FormattedText hitNumberLabel = CreateFormattedText(
                    hit.HitNumber.ToString(CultureInfo.CurrentCulture),
                    NormalTypeface,
                    11.0,
                    Brushes.DarkBlue);

                drawingContext.DrawText(
                    hitNumberLabel,
                    new Point(
                        currentPoint.X + 7.0,
                        currentPoint.Y - hitNumberLabel.Height - 2.0));

                previousPoint = currentPoint;
            }
        }

        /// <summary>
        /// Maps a value pair to plot coordinates, inverting y because screen y grows downward.
        /// Fractions are clamped to 0..1, so negative totals land on an axis line instead of
        /// outside the plot. A non-positive maximum is treated as 1 to avoid dividing by zero.
        /// </summary>
        private static Point ConvertToPoint(
            Rect plotArea,
            double maximumValue,
            double xValue,
            double yValue)
        {
            double effectiveMaximum = maximumValue <= 0.0
                ? 1.0
                : maximumValue;

            double xFraction = Math.Max(
                0.0,
                Math.Min(1.0, xValue / effectiveMaximum));

            double yFraction = Math.Max(
                0.0,
                Math.Min(1.0, yValue / effectiveMaximum));

            double x = plotArea.Left + (xFraction * plotArea.Width);
            double y = plotArea.Bottom - (yFraction * plotArea.Height);

            return new Point(x, y);
        }

        private static void DrawAxisTitles(
            DrawingContext drawingContext,
            Rect plotArea)
        {
            FormattedText xAxisTitle = CreateFormattedText(
                "Load Cell Total",
                BoldTypeface,
                14.0,
                Brushes.Black);

            drawingContext.DrawText(
                xAxisTitle,
                new Point(
                    plotArea.Left + ((plotArea.Width - xAxisTitle.Width) / 2.0),
                    plotArea.Bottom + 34.0));

            FormattedText yAxisTitle = CreateFormattedText(
                "Tonnage Monitor Total",
                BoldTypeface,
                14.0,
                Brushes.Black);

            // Rotating by -90 keeps the title vertical, reading from bottom to top.
            drawingContext.PushTransform(new RotateTransform(-90.0));

            // RotateTransform(-90) about the origin maps a drawing point (u, v) to the screen
            // point (v, -u). Drawing at u = -(Top + (Height + W) / 2), v = 8 puts the text's start
            // at screen y = Top + (Height + W) / 2, 8 units from the left edge. The text then runs
            // upward by its width W to Top + (Height - W) / 2, so it is centred vertically on the
            // plot area.
            double verticalTitleLeftCoordinateAfterRotation =
                -(plotArea.Top
                  + ((plotArea.Height + yAxisTitle.Width) / 2.0));

            drawingContext.DrawText(
                yAxisTitle,
                new Point(
                    verticalTitleLeftCoordinateAfterRotation,
                    8.0));

            // Pop removes the rotation; without it, anything drawn afterwards, such as the no-data
            // message, would be rotated too.
            drawingContext.Pop();
        }

        private static void DrawNoDataMessage(
            DrawingContext drawingContext,
            Rect plotArea)
        {
            FormattedText message = CreateFormattedText(
                "No valid calibration hits are available.",
                NormalTypeface,
                16.0,
                Brushes.Gray);

            drawingContext.DrawText(
                message,
                new Point(
                    plotArea.Left + ((plotArea.Width - message.Width) / 2.0),
                    plotArea.Top + ((plotArea.Height - message.Height) / 2.0)));
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped, in the current culture: 500 prints as
        /// 500 and 12.5 as 12.5.
        /// </summary>
        private static string FormatAxisValue(double value)
        {
            return value.ToString("0.####", CultureInfo.CurrentCulture);
        }

        private static FormattedText CreateFormattedText(
            string text,
            Typeface typeface,
            double fontSize,
            Brush brush)
        {
            // Stays 1.0 when there is no current Application or it has no main window.
            double pixelsPerDip = 1.0;

            Visual mainWindow = Application.Current == null
                ? null
                : Application.Current.MainWindow as Visual;

            if (mainWindow != null)
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(mainWindow).PixelsPerDip;
            }

            // A null text becomes an empty string before it reaches the FormattedText constructor.
            return new FormattedText(
                text ?? string.Empty,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                pixelsPerDip);
        }
    }
}
