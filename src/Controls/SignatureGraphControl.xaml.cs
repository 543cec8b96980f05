/*
 * Draws a signature curve and an optional second curve as polylines on a WPF canvas, inside a
 * framed plot area with gridlines and axis labels. SetGraph stores the data and capacity in fields
 * and redraws, and the canvas SizeChanged handler redraws from those same fields, so each redraw
 * clears the canvas and rebuilds every shape from stored state. DrawGraph works out the X range
 * and a Y range based on capacity or the data maximum. It then passes the same margins and ranges
 * to DrawGridAndLabels and DrawSeries, which map values to pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ForceView.Controls
{
    public partial class SignatureGraphControl : UserControl
    {
        /// <summary>
        /// The arrays are kept by reference and not copied, so a caller's later edits show up on
        /// the next redraw.
        /// </summary>
        private double[] _xValues;
        private double[] _signatureValues;
        /// <summary>
        /// May be null; the second curve is then neither drawn nor counted in the ranges.
        /// </summary>
        private double[] _ccmValues;

        public SignatureGraphControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A Capacity above 0 fixes the Y scale, while zero or a negative value lets the data
        /// maximum decide; null titles become empty text.
        /// </summary>
        public void SetGraph(
            string title,
            string xAxisTitle,
            double[] xValues,
            double[] signatureValues,
            double[] ccmValues,
            double capacity)
        {
            TitleText.Text = title ?? string.Empty;
            XAxisTitleText.Text = xAxisTitle ?? string.Empty;
            _xValues = xValues;
            _signatureValues = signatureValues;
            _ccmValues = ccmValues;
            Capacity = capacity;
            DrawGraph();
        }

        private double Capacity { get; set; }

        /// <summary>
        /// Every coordinate is an absolute pixel position computed from the current ActualWidth and
        /// ActualHeight, so the graph has to be rebuilt whenever the size changes.
        /// </summary>
        private void GraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawGraph();
        }

        private void DrawGraph()
        {
            // Returns if the named canvas element has not been created yet.
            if (GraphCanvas == null)
            {
                return;
            }

            // Clearing first stops shapes from earlier sizes or data from piling up.
            GraphCanvas.Children.Clear();

            var width = GraphCanvas.ActualWidth;
            var height = GraphCanvas.ActualHeight;

            // If either dimension is under 20 pixels, the canvas is left empty.
            if (width < 20 || height < 20)
            {
                return;
            }

            const double LeftMargin = 46;
            const double RightMargin = 10;
            const double TopMargin = 10;
            const double BottomMargin = 24;

            // Example: a 300×200 canvas gives a 244×166 plot area whose top left is at (46, 10).
            double plotWidth = Math.Max(1, width - LeftMargin - RightMargin);
            double plotHeight = Math.Max(1, height - TopMargin - BottomMargin);

            DrawRectangle(LeftMargin, TopMargin, plotWidth, plotHeight);

            // The frame is already drawn, so the message appears inside an empty plot.
            if (_xValues == null ||
                _signatureValues == null ||
                _xValues.Length == 0 ||
                _signatureValues.Length == 0)
            {
                DrawCenteredMessage("No signature data");
                return;
            }

            // Only indexes present in both arrays are plotted; extra entries in the longer array
            // are ignored.
            int count = Math.Min(_xValues.Length, _signatureValues.Length);

            if (count < 2)
            {
                DrawCenteredMessage("Insufficient signature data");
                return;
            }

            double minimumX = _xValues[0];
            double maximumX = _xValues[0];

            // The X range also spans the reference curve, which may run past the signature.
            int rangeCount = Math.Max(count, Math.Min(_xValues.Length, _ccmValues?.Length ?? 0));

            // Example: 50 x values, 40 signature values and 60 second-curve values give count 40
            // and rangeCount 50. Starting at index 1 works because index 0 has already seeded both
            // the minimum and the maximum.
            for (int index = 1; index < rangeCount; index++)
            {
                minimumX = Math.Min(minimumX, _xValues[index]);
                maximumX = Math.Max(maximumX, _xValues[index]);
            }

            // If all X values are equal the span is zero, and DrawSeries would divide by it;
            // widening the span to one unit keeps the divisor nonzero.
            if (maximumX <= minimumX)
            {
                maximumX = minimumX + 1;
            }

            // The data maximum covers the signature and, when present, the second curve up to the
            // length of the x array.
            double maximumSummary = GetMaximum(_signatureValues, count);

            if (_ccmValues != null)
            {
                maximumSummary = Math.Max(
                    maximumSummary,
                    GetMaximum(_ccmValues, Math.Min(_ccmValues.Length, _xValues.Length)));
            }

            // A positive capacity fixes the scale no matter what the data holds, so values above
            // 1.25 × capacity map above the plot area.
            double maximumTarget = Capacity > 0
                ? Capacity
                : maximumSummary;

            // With no capacity and a data maximum of zero or below, the Y span would be zero;
            // falling back to 1 keeps it nonzero.
            if (maximumTarget <= 0)
            {
                maximumTarget = 1;
            }

            // This leaves a quarter of headroom below zero and above the target. Example: Capacity
            // 500 gives Y from -125 to 625, while Capacity 0 with data peaking at 80 gives -20 to
            // 100.
            double minimumY = -0.25 * maximumTarget;
            double maximumY = 1.25 * maximumTarget;

            DrawGridAndLabels(
                LeftMargin,
                TopMargin,
                plotWidth,
                plotHeight,
                minimumX,
                maximumX,
                minimumY,
                maximumY);

            // The signature is drawn after the grid so that it sits on top of the gridlines.
            DrawSeries(
                _xValues,
                _signatureValues,
                count,
                LeftMargin,
                TopMargin,
                plotWidth,
                plotHeight,
                minimumX,
                maximumX,
                minimumY,
                maximumY,
                Brushes.RoyalBlue,
                2);

            // The second curve is drawn last, so it lies above the signature where they overlap;
            // DrawSeries still skips it if fewer than two paired points remain.
            if (_ccmValues != null && _ccmValues.Length > 1)
            {
                int ccmCount = Math.Min(_xValues.Length, _ccmValues.Length);

                DrawSeries(
                    _xValues,
                    _ccmValues,
                    ccmCount,
                    LeftMargin,
                    TopMargin,
                    plotWidth,
                    plotHeight,
                    minimumX,
                    maximumX,
                    minimumY,
                    maximumY,
                    Brushes.Firebrick,
                    1.5);
            }
        }

        /// <summary>
        /// Six vertical and five horizontal gridlines split the plot into 5 by 4 cells, and each
        /// line is labeled with the data value at its position.
        /// </summary>
        private void DrawGridAndLabels(
            double left,
            double top,
            double width,
            double height,
            double minimumX,
            double maximumX,
            double minimumY,
            double maximumY)
        {
            for (int index = 0; index <= 5; index++)
            {
                double fraction = index / 5.0;
                double x = left + fraction * width;

                DrawLine(
                    x,
                    top,
                    x,
                    top + height,
                    Brushes.Gainsboro,
                    1);

                // Example: X from 0 to 100 gives labels 0, 20, 40, 60, 80 and 100, rounded to
                // whole numbers and set in a 32-pixel box starting 15 pixels left of the line.
                double value = minimumX + fraction * (maximumX - minimumX);

                DrawLabel(
                    value.ToString("0"),
                    x - 15,
                    top + height + 3,
                    32,
                    TextAlignment.Center);
            }

            for (int index = 0; index <= 4; index++)
            {
                double fraction = index / 4.0;
                double y = top + fraction * height;

                DrawLine(
                    left,
                    y,
                    left + width,
                    y,
                    Brushes.Gainsboro,
                    1);

                // Screen Y grows downward, so index 0 gets maximumY. Example: Y from -20 to 100
                // gives the labels 100, 70, 40, 10 and -20, right-aligned in the left margin.
                double value = maximumY - fraction * (maximumY - minimumY);

                DrawLabel(
                    value.ToString("0.#"),
                    0,
                    y - 8,
                    left - 4,
                    TextAlignment.Right);
            }
        }

        /// <summary>
        /// Maps each pair linearly into the plot rectangle; callers must pass nonzero X and Y
        /// spans, which DrawGraph ensures. Points are joined in array order, so unsorted X values
        /// give a line that doubles back.
        /// </summary>
        private void DrawSeries(
            double[] xValues,
            double[] yValues,
            int count,
            double left,
            double top,
            double width,
            double height,
            double minimumX,
            double maximumX,
            double minimumY,
            double maximumY,
            Brush stroke,
            double thickness)
        {
            if (xValues == null ||
                yValues == null ||
                count < 2)
            {
                return;
            }

            var polyline = new Polyline
            {
                Stroke = stroke,
                StrokeThickness = thickness,
                SnapsToDevicePixels = true
            };

            for (int index = 0; index < count; index++)
            {
                double x =
                    left +
                    ((xValues[index] - minimumX) /
                     (maximumX - minimumX)) *
                    width;

                // Y is flipped so that maximumY maps to the top edge and minimumY to the bottom.
                // Example: with Y from -20 to 100 and a height of 166, the value 40 lands 83
                // pixels below the top.
                double y =
                    top +
                    ((maximumY - yValues[index]) /
                     (maximumY - minimumY)) *
                    height;

                polyline.Points.Add(new Point(x, y));
            }

            GraphCanvas.Children.Add(polyline);
        }

        /// <summary>
        /// Draws an unfilled gray frame; it is added first, so later shapes are drawn over it.
        /// </summary>
        private void DrawRectangle(
            double left,
            double top,
            double width,
            double height)
        {
            var rectangle = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = Brushes.Gray,
                StrokeThickness = 1
            };

            Canvas.SetLeft(rectangle, left);
            Canvas.SetTop(rectangle, top);

            GraphCanvas.Children.Add(rectangle);
        }

        private void DrawLine(
            double x1,
            double y1,
            double x2,
            double y2,
            Brush stroke,
            double thickness)
        {
            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = stroke,
                StrokeThickness = thickness
            };

            GraphCanvas.Children.Add(line);
        }

        private void DrawLabel(
            string text,
            double left,
            double top,
            double width,
            TextAlignment alignment)
        {
            var label = new TextBlock
            {
                Text = text,
                Width = width,
                FontSize = 10,
                TextAlignment = alignment
            };

            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);

            GraphCanvas.Children.Add(label);
        }

        /// <summary>
        /// Centers on the whole canvas, not on the plot area; Math.Max stops text wider or taller
        /// than the canvas from starting left of or above it.
        /// </summary>
        private void DrawCenteredMessage(string message)
        {
            var label = new TextBlock
            {
                Text = message,
                Foreground = Brushes.DimGray,
                FontStyle = FontStyles.Italic
            };

            GraphCanvas.Children.Add(label);

            // Measuring with unlimited space gives the text's natural size, which DesiredSize then
            // reports for the centering math.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            Canvas.SetLeft(
                label,
                Math.Max(0, (GraphCanvas.ActualWidth - label.DesiredSize.Width) / 2));

            Canvas.SetTop(
                label,
                Math.Max(0, (GraphCanvas.ActualHeight - label.DesiredSize.Height) / 2));
        }

        /// <summary>
        /// Returns the largest of the first count values, capped at the array length, so values [3,
        /// 9, 4, 12] with count 3 give 9. Null, empty or a count of zero or less gives 0, which
        /// DrawGraph then replaces with 1 when no capacity is set.
        /// </summary>
        private static double GetMaximum(
            double[] values,
            int count)
        {
            if (values == null || values.Length == 0 || count <= 0)
            {
                return 0;
            }

            int effectiveCount = Math.Min(values.Length, count);

            double result = values[0];

            for (int index = 1; index < effectiveCount; index++)
            {
                result = Math.Max(result, values[index]);
            }

            return result;
        }
    }
}
