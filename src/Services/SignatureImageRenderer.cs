using ForceView.Controls;
using ForceView.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ForceView.Services
{
    /// <summary>
    /// Renders the four signature channel graphs, stacked CH1 (LR) to CH4 (RF), offscreen to a
    /// 900×1200 PNG with the same SignatureGraphControl the review window shows.
    /// </summary>
    public sealed class SignatureImageRenderer
    {
        private const int ImageWidth = 900;
        private const int ImageHeight = 1200;

        private static readonly string[] ChannelTitles = { "CH1 (LR)", "CH2 (RR)", "CH3 (LF)", "CH4 (RF)" };

        /// <summary>
        /// Returns null when there is no signature data, so callers must handle null.
        /// </summary>
        public byte[] RenderPng(TonnageSignatureInfo signature)
        {
            if (signature == null || !signature.HasData())
            {
                return null;
            }

            // The axis title follows the x-axis type as in ReviewSignatureWindow.
            string axisTitle = signature.XAxisType == SignatureXAxisType.PositionDegrees
                ? "Position (degrees)"
                : (signature.XAxisType == SignatureXAxisType.TimeMilliseconds ? "Time (ms)" : "Sample");

            var panel = new UniformGrid { Rows = 4, Columns = 1, Background = Brushes.White };
            for (int channel = 1; channel <= 4; channel++)
            {
                var graph = new SignatureGraphControl { Margin = new Thickness(8) };
                graph.SetGraph(
                    ChannelTitles[channel - 1],
                    axisTitle,
                    signature.XValues,
                    GetItem(signature.Channels, channel),
                    GetItem(signature.CcmChannels, channel),
                    signature.Capacities != null && channel < signature.Capacities.Length ? signature.Capacities[channel] : 0.0);
                panel.Children.Add(graph);
            }

            return RenderElement(panel, ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Lays the element out at the given size, which raises the SizeChanged events the graphs
        /// draw on, and encodes it as PNG at 96 DPI.
        /// </summary>
        internal static byte[] RenderElement(FrameworkElement element, int width, int height)
        {
            var size = new Size(width, height);
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();

            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private static double[] GetItem(double[][] channels, int channel)
        {
            return channels != null && channel < channels.Length ? channels[channel] : null;
        }
    }
}
