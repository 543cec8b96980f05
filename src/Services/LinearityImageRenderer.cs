/*
 * Renders a linearity chart of calibration hits as a 1000×650 PNG. It plots total load-cell
 * tonnage (x) against total tonnage shown on the monitor (y), with a dashed diagonal as the ideal.
 * RenderPng turns records into points, draws them into a WPF DrawingVisual, rasterizes it at 96
 * DPI and encodes PNG bytes. Both axes share one rounded maximum, so the diagonal means displayed
 * equals applied.
 */
using ForceView.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ForceView.Services
{
  public sealed class LinearityImageRenderer
  {
    /// <summary>
    /// Pixel size of the output. At 96 DPI one device-independent unit equals one pixel, so all
    /// drawing coordinates below are in pixels.
    /// </summary>
    private const int ImageWidth = 1000;
    private const int ImageHeight = 650;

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
    /// Returns null rather than a chart when fewer than two usable points exist, including for a
    /// null list, so callers must handle a missing image.
    /// </summary>
    public byte[] RenderPng(IList<CalibrationHitRecord> hitRecords)
    {
      List<LinearityPoint> points = CreatePoints(hitRecords);
      if (points.Count < 2)
      {
        return null;
      }

      var visual = new DrawingVisual();
      using (DrawingContext drawing = visual.RenderOpen())
      {
        DrawChart(drawing, points);
      }

      var bitmap = new RenderTargetBitmap(ImageWidth, ImageHeight, 96, 96, PixelFormats.Pbgra32);
      bitmap.Render(visual);

      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bitmap));

      using (var stream = new MemoryStream())
      {
        encoder.Save(stream);
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Ignores null records and orders the rest by HitNumber, then RecordedAt. A hit becomes a
    /// point only when both its load-cell and monitor totals resolve. DrawChart re-sorts by
    /// Applied, so this order matters only among equal Applied values.
    /// </summary>
    private static List<LinearityPoint> CreatePoints(IList<CalibrationHitRecord> hitRecords)
    {
      var points = new List<LinearityPoint>();
      if (hitRecords == null)
      {
        return points;
      }

      foreach (CalibrationHitRecord record in hitRecords
        .Where(item => item != null)
        .OrderBy(item => item.HitNumber)
        .ThenBy(item => item.RecordedAt))
      {
        double? applied = GetTotal(record.LoadCells);
        double? displayed = GetTotal(record.TonnageMonitor);
        if (!applied.HasValue || !displayed.HasValue)
        {
          continue;
        }

        points.Add(new LinearityPoint
        {
          Applied = applied.Value,
          Displayed = displayed.Value
        });
      }

      return points;
    }

    /// <summary>
    /// Uses channel 0 as the total when it is finite and non-zero. Otherwise it sums channels 1 to
    /// 4, which needs at least five channels, all finite. Example: [0, 10, 12, 11, 9] gives 42;
    /// [50, 1, 1, 1, 1] gives 50; [0, 10] gives null.
    /// </summary>
    private static double? GetTotal(CalibrationReadingSnapshot snapshot)
    {
      if (snapshot == null || snapshot.Channels == null)
      {
        return null;
      }

      if (snapshot.Channels.Length >= 1)
      {
        double channelTotal = snapshot.Channels[0];
        if (!double.IsNaN(channelTotal) && !double.IsInfinity(channelTotal) && channelTotal != 0d)
        {
          return channelTotal;
        }
      }

      if (snapshot.Channels.Length < 5)
      {
        return null;
      }

      double total = 0d;
      for (int index = 1; index <= 4; index++)
      {
        double value = snapshot.Channels[index];
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
          return null;
        }

        total += value;
      }

      return total;
    }

    private static void DrawChart(DrawingContext drawing, IList<LinearityPoint> points)
    {
      drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, ImageWidth, ImageHeight));

      // Plot-area rectangle in pixels, leaving margins for the title, tick labels and axis titles.
      const double left = 105;
      const double top = 62;
      const double width = 855;
      const double height = 488;
      // One maximum drawn from both Applied and Displayed keeps the two axes on the same scale.
      // Max cannot see an empty sequence because RenderPng requires two points.
      double axisMaximum = CalculateAxisMaximum(points.SelectMany(point => new[] { point.Applied, point.Displayed }).Max());

      var gridPen = new Pen(Brushes.LightGray, 1);
      var axisPen = new Pen(Brushes.Black, 2);
      var idealPen = new Pen(Brushes.Red, 2) { DashStyle = new DashStyle(new[] { 6d, 4d }, 0d) };
      var measuredPen = new Pen(Brushes.RoyalBlue, 2.5);

      DrawTitle(drawing);

      // Draws six grid lines and labels per axis, at fifths of the maximum. Example: with
      // axisMaximum 500 the labels read 0, 100, 200, 300, 400, 500. The y value is measured up
      // from the bottom because WPF's y grows downward.
      for (int tickIndex = 0; tickIndex <= 5; tickIndex++)
      {
        double fraction = tickIndex / 5.0;
        double x = left + (fraction * width);
        double y = top + height - (fraction * height);
        double value = fraction * axisMaximum;

        drawing.DrawLine(gridPen, new Point(x, top), new Point(x, top + height));
        drawing.DrawLine(gridPen, new Point(left, y), new Point(left + width, y));
        DrawCenteredText(drawing, value.ToString("0"), NormalTypeface, 18, Brushes.Black, new Point(x, top + height + 20));
        DrawRightAlignedText(drawing, value.ToString("0"), NormalTypeface, 18, Brushes.Black, new Point(left - 12, y));
      }

      drawing.DrawRectangle(null, axisPen, new Rect(left, top, width, height));
      // Bottom-left to top-right is the line displayed = applied under the shared scale.
      drawing.DrawLine(idealPen, new Point(left, top + height), new Point(left + width, top));

      var convertedPoints = new List<Point>();
      // Sorting by Applied makes the measured line run left to right. OrderBy is stable, so ties
      // keep their hit order.
      foreach (LinearityPoint point in points.OrderBy(item => item.Applied))
      {
        Point converted = ConvertPoint(point, left, top, width, height, axisMaximum);
        convertedPoints.Add(converted);
      }

      for (int index = 1; index < convertedPoints.Count; index++)
      {
        drawing.DrawLine(measuredPen, convertedPoints[index - 1], convertedPoints[index]);
      }

      foreach (Point point in convertedPoints)
      {
        drawing.DrawEllipse(Brushes.RoyalBlue, null, point, 5, 5);
      }

      // y 624 sits below the x tick labels, which are centered at top + height + 20 = 570.
      DrawCenteredText(drawing, "Total Tonnage Applied to Load Cells", BoldTypeface, 19, Brushes.Black, new Point(left + (width / 2), 624));
      DrawRotatedYAxisTitle(drawing, "Total Tonnage Displayed on Monitor", new Point(28, top + (height / 2)));

      // Anchors the 190-wide legend box near the plot's top-right corner, inside the frame.
      DrawLegend(drawing, left + width - 210, top + 18, measuredPen, idealPen);
    }

    private static void DrawTitle(DrawingContext drawing)
    {
      DrawCenteredText(drawing, "Linearity Plot", BoldTypeface, 25, Brushes.Black, new Point(ImageWidth / 2.0, 26));
    }

    private static void DrawLegend(DrawingContext drawing, double left, double top, Pen measuredPen, Pen idealPen)
    {
      drawing.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), new Rect(left, top, 190, 64));
      drawing.DrawLine(measuredPen, new Point(left + 12, top + 20), new Point(left + 52, top + 20));
      DrawLeftAlignedText(drawing, "Measured", NormalTypeface, 16, Brushes.Black, new Point(left + 62, top + 20));

      drawing.DrawLine(idealPen, new Point(left + 12, top + 45), new Point(left + 52, top + 45));
      DrawLeftAlignedText(drawing, "Ideal Linearity", NormalTypeface, 16, Brushes.Black, new Point(left + 62, top + 45));
    }

    /// <summary>
    /// Maps values linearly into the plot rectangle. Example: with axisMaximum 500 and Applied =
    /// Displayed = 250, x = 105 + 0.5 × 855 = 532.5 and y = 62 + 488 − 244 = 306.
    /// </summary>
    private static Point ConvertPoint(LinearityPoint point, double left, double top, double width, double height, double axisMaximum)
    {
      double x = left + ((point.Applied / axisMaximum) * width);
      double y = top + height - ((point.Displayed / axisMaximum) * height);
      return new Point(x, y);
    }

    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times a power of ten, so every point fits and the tick labels are
    /// round. Example: 437 gives magnitude 100 and normalized 4.37, so the result is 500; 1200
    /// gives 2000. Values at or below zero fall back to 100.
    /// </summary>
    private static double CalculateAxisMaximum(double maximumValue)
    {
      if (maximumValue <= 0)
      {
        return 100;
      }

      double magnitude = Math.Pow(10, Math.Floor(Math.Log10(maximumValue)));
      double normalized = maximumValue / magnitude;
      double niceNormalized;
      if (normalized <= 1)
      {
        niceNormalized = 1;
      }
      else if (normalized <= 2)
      {
        niceNormalized = 2;
      }
      else if (normalized <= 5)
      {
        niceNormalized = 5;
      }
      else
      {
        niceNormalized = 10;
      }

      return niceNormalized * magnitude;
    }

    /// <summary>
    /// Text is drawn from its top-left corner, so each helper shifts by the measured width and
    /// height to center or align the text on the given point.
    /// </summary>
    private static void DrawCenteredText(DrawingContext drawing, string text, Typeface typeface, double fontSize, Brush brush, Point center)
    {
      FormattedText formattedText = CreateFormattedText(text, typeface, fontSize, brush);
      drawing.DrawText(formattedText, new Point(center.X - (formattedText.Width / 2), center.Y - (formattedText.Height / 2)));
    }

    private static void DrawRightAlignedText(DrawingContext drawing, string text, Typeface typeface, double fontSize, Brush brush, Point rightCenter)
    {
      FormattedText formattedText = CreateFormattedText(text, typeface, fontSize, brush);
      drawing.DrawText(formattedText, new Point(rightCenter.X - formattedText.Width, rightCenter.Y - (formattedText.Height / 2)));
    }

    private static void DrawLeftAlignedText(DrawingContext drawing, string text, Typeface typeface, double fontSize, Brush brush, Point leftCenter)
    {
      FormattedText formattedText = CreateFormattedText(text, typeface, fontSize, brush);
      drawing.DrawText(formattedText, new Point(leftCenter.X, leftCenter.Y - (formattedText.Height / 2)));
    }

    /// <summary>
    /// Rotates −90° about the center so the title reads bottom to top. Pop removes the rotation so
    /// later drawing is not affected.
    /// </summary>
    private static void DrawRotatedYAxisTitle(DrawingContext drawing, string text, Point center)
    {
      FormattedText formattedText = CreateFormattedText(text, BoldTypeface, 19, Brushes.Black);
      drawing.PushTransform(new RotateTransform(-90, center.X, center.Y));
      drawing.DrawText(formattedText, new Point(center.X - (formattedText.Width / 2), center.Y - (formattedText.Height / 2)));
      drawing.Pop();
    }

    /// <summary>
    /// Null text becomes empty, and pixelsPerDip 1.0 matches the 96 DPI bitmap.
    /// </summary>
    private static FormattedText CreateFormattedText(string text, Typeface typeface, double fontSize, Brush brush)
    {
      return new FormattedText(
        text ?? string.Empty,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        typeface,
        fontSize,
        brush,
        1.0);
    }

    /// <summary>
    /// One plotted hit: Applied is the x value and Displayed the y value, in the same units.
    /// </summary>
    private sealed class LinearityPoint
    {
      public double Applied { get; set; }

      public double Displayed { get; set; }
    }
  }
}
