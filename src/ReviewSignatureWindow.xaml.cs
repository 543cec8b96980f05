/*
 * Shows the tonnage signature of the current calibration as four channel graphs, lets the user
 * zoom into one, and records approval. On load it reads the signature through
 * AppServices.CurrentCalibration and closes at once if there is none or it has no data. Each graph
 * gets the shared X values, that channel's entries from Channels and CcmChannels, and its
 * capacity. Clicking a graph shows the same data in a single zoom view, and clicking the zoom view
 * or pressing Escape returns to the grid. Approving sets Approved on the shared signature object
 * and closes the window with a true dialog result.
 */
using ForceView.Controls;
using ForceView.Models;
using ForceView.Services;
using System.Windows;
using System.Windows.Input;

namespace ForceView
{
    public partial class ReviewSignatureWindow : Window
    {
        /// <summary>
        /// A nonzero value is how OnPreviewKeyDown knows that Escape should leave zoom.
        /// </summary>
        private int _zoomedChannel; // 0 when the grid is shown

        private CalibrationDraft Draft
        {
            get { return AppServices.CurrentCalibration; }
        }

        /// <summary>
        /// This is reread from AppServices on every access, so it reflects whatever calibration is
        /// current at that moment.
        /// </summary>
        private TonnageSignatureInfo Signature
        {
            get { return Draft == null ? null : Draft.TonnageSignatureInfo; }
        }

        public ReviewSignatureWindow()
        {
            InitializeComponent();
            Loaded += ReviewSignatureWindow_Loaded;
        }

        private void ReviewSignatureWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TonnageSignatureInfo signature = Signature;

            // BindGraphs dereferences Signature without null checks, so it must not run unless
            // this guard has passed.
            if (signature == null || !signature.HasData())
            {
                MessageBox.Show(this,
                    "No tonnage signature is available.",
                    "Review Tonnage Signature",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Close();
                return;
            }

            BindGraphs();
            RefreshApprovalState();
        }

        private void BindGraphs()
        {
            // PositionDegrees maps to "Position (degrees)", TimeMilliseconds maps to "Time (ms)",
            // and any other value maps to "Sample". EnterZoom repeats this mapping.
            string axisTitle = Signature.XAxisType == SignatureXAxisType.PositionDegrees
                ? "Position (degrees)"
                : (Signature.XAxisType == SignatureXAxisType.TimeMilliseconds ? "Time (ms)" : "Sample");

            // For example, 500 X values make the text end with "•  500 points".
            SignatureInfoText.Text = Signature.Protocol
                + "  •  " + axisTitle
                + "  •  " + Signature.XValues.Length
                + " points";

            BindGraph(Graph1, 1, "CH1 (LR)", axisTitle);
            BindGraph(Graph2, 2, "CH2 (RR)", axisTitle);
            BindGraph(Graph3, 3, "CH3 (LF)", axisTitle);
            BindGraph(Graph4, 4, "CH4 (RF)", axisTitle);
        }

        /// <summary>
        /// The channel number is used as the index into both channel arrays and into Capacities.
        /// Missing data gives a null series or zero capacity rather than an exception.
        /// </summary>
        private void BindGraph(SignatureGraphControl graph, int channel, string title, string axisTitle)
        {
            graph.SetGraph(
                title,
                axisTitle,
                Signature.XValues,
                GetChannel(Signature.Channels, channel),
                GetChannel(Signature.CcmChannels, channel),
                GetCapacity(channel));
        }

        private void EnterZoom(int channel, string title)
        {
            _zoomedChannel = channel;

            string axisTitle = Signature.XAxisType == SignatureXAxisType.PositionDegrees
                ? "Position (degrees)"
                : (Signature.XAxisType == SignatureXAxisType.TimeMilliseconds ? "Time (ms)" : "Sample");

            ZoomGraph.SetGraph(
                title,
                axisTitle,
                Signature.XValues,
                GetChannel(Signature.Channels, channel),
                GetChannel(Signature.CcmChannels, channel),
                GetCapacity(channel));

            // The grid and the zoom view share one area, so exactly one of them is visible at a
            // time.
            GraphGrid.Visibility = Visibility.Collapsed;
            ZoomGrid.Visibility = Visibility.Visible;
        }

        private void ExitZoom()
        {
            _zoomedChannel = 0;
            ZoomGrid.Visibility = Visibility.Collapsed;
            GraphGrid.Visibility = Visibility.Visible;
        }

        private void Graph1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnterZoom(1, "CH1 (LR)");
        }

        private void Graph2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnterZoom(2, "CH2 (RR)");
        }

        private void Graph3_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnterZoom(3, "CH3 (LF)");
        }

        private void Graph4_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnterZoom(4, "CH4 (RF)");
        }

        private void ZoomGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ExitZoom();
        }

        private void ApproveButton_Click(object sender, RoutedEventArgs e)
        {
            // Signature is read again from AppServices here, so it is checked again before it is
            // changed.
            if (Signature == null || !Signature.HasData())
            {
                return;
            }

            // This changes the object held by the current calibration draft, so the approval
            // outlives this window.
            Signature.Approved = true;
            RefreshApprovalState();

            DialogResult = true;
            Close();
        }

        private void RefreshApprovalState()
        {
            bool approved = Signature != null && Signature.Approved;

            ApproveButton.Content = approved ? "Signature Approved  ✓" : "Approve Signature";
            StatusText.Text = approved
                ? "The tonnage signature has been approved."
                : "Review each channel, then approve the signature.";
        }

        /// <summary>
        /// Returns 0.0 when there is no signature, no capacity array, or an index outside 0 to
        /// Length-1.
        /// </summary>
        private double GetCapacity(int channel)
        {
            if (Signature == null
                || Signature.Capacities == null
                || channel < 0
                || channel >= Signature.Capacities.Length)
            {
                return 0.0;
            }

            return Signature.Capacities[channel];
        }

        /// <summary>
        /// Returns null instead of throwing for a missing array or an out-of-range index.
        /// </summary>
        private static double[] GetChannel(double[][] channels, int channel)
        {
            if (channels == null || channel < 0 || channel >= channels.Length)
            {
                return null;
            }

            return channels[channel];
        }

        /// <summary>
        /// The preview event catches Escape before focused controls do. It is consumed only while
        /// zoomed, and is otherwise passed to the base handler.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _zoomedChannel != 0)
            {
                ExitZoom();
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
