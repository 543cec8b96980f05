/*
 * Edits the load-cell, placement and setup details of the current calibration, holding the four
 * load-cell rows in parallel text-box arrays. On load the fields are filled from
 * AppServices.CurrentCalibration.LoadCellInfo, and then blank capacity and serial boxes are filled
 * from monitor configs held by the Bluetooth orchestrator. That fill runs again whenever a config
 * arrives while the window is open. Save checks every capacity before writing anything, then
 * stores all fields as trimmed text and marks the info completed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ForceView.Bluetooth;
using ForceView.Models;
using ForceView.Services;

namespace ForceView
{
    /// <summary>
    /// Editable load-cell / placement / setup details,
    /// auto-filled if the connected monitors later report capacity or serial number over Bluetooth.
    /// </summary>
    public partial class LoadCellInfoWindow : Window
    {
        /// <summary>
        /// Index i in all three arrays is load cell i + 1 and lines up with corner i in the
        /// auto-fill order.
        /// </summary>
        private readonly TextBox[] _typeFields;
        private readonly TextBox[] _capacityFields;
        private readonly TextBox[] _serialFields;

        private LoadCellInfo Info => AppServices.CurrentCalibration.LoadCellInfo;

        public LoadCellInfoWindow()
        {
            InitializeComponent();
            _typeFields = new[] { Type1TextBox, Type2TextBox, Type3TextBox, Type4TextBox };
            _capacityFields = new[] { Capacity1TextBox, Capacity2TextBox, Capacity3TextBox, Capacity4TextBox };
            _serialFields = new[] { Serial1TextBox, Serial2TextBox, Serial3TextBox, Serial4TextBox };
            Loaded += LoadCellInfoWindow_Loaded;
            // The handler stays attached for the window's whole life and is removed in OnClosed,
            // so a closed window is neither kept referenced by the orchestrator nor updated after
            // closing.
            AppServices.BleOrchestrator.ConfigReceived += BleOrchestrator_ConfigReceived;
        }

        private void LoadCellInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Guarantees four non-null entries before the loop reads Cells[0] to Cells[3].
            EnsureCellArray();

            PlacementDiagram.PlacementMask = Info.PlacementMask;
            for (int i = 0; i < 4; i++)
            {
                _typeFields[i].Text = Info.Cells[i].Type;
                _capacityFields[i].Text = Info.Cells[i].CapacityTons;
                _serialFields[i].Text = Info.Cells[i].SerialNumber;
            }
            MonitorLocationTextBox.Text = Info.MonitorLocation;
            OpeningSdauTextBox.Text = Info.OpeningSdau;
            ShutHeightAdjustmentTextBox.Text = Info.ShutHeightAdjustment;
            StackupSourceTextBox.Text = Info.StackupSource;
            XDimensionTextBox.Text = Info.XDimensionTypical;
            YDimensionTextBox.Text = Info.YDimensionTypical;

            // A config can arrive before Loaded, and any boxes it filled are then overwritten
            // above from Info. Running the fill again here puts device values back into any box
            // left blank.
            AutoFillAutoCellInfo();
        }

        private void BleOrchestrator_ConfigReceived(object sender, BleConfigReceivedEventArgs e)
        {
            // The event may be raised off the UI thread, and the text boxes may only be touched on
            // their dispatcher's thread, so the fill is queued there asynchronously.
            Dispatcher.BeginInvoke(new Action(AutoFillAutoCellInfo));
        }

        /// <summary>
        /// Fills empty capacity/serial fields from any monitor config the orchestrator has received.
        /// Values the user has already typed are left unchanged.
        /// </summary>
        private void AutoFillAutoCellInfo()
        {
            // This order fixes the row mapping: LR is load cell 1, RR is 2, LF is 3 and RF is 4.
            // Corners with no stored address or no received config are skipped.
            var corners = new[] { Corner.LR, Corner.RR, Corner.LF, Corner.RF };
            for (int i = 0; i < corners.Length; i++)
            {
                var addr = AppServices.CornerStore.GetAddressFor(corners[i]);
                if (addr == null) continue;

                var client = AppServices.BleOrchestrator.GetClient(addr.Value);
                if (client?.Config == null) continue;

                if (string.IsNullOrWhiteSpace(_capacityFields[i].Text))
                {
                    _capacityFields[i].Text = client.Config.CapacityDisplay;
                }
                if (string.IsNullOrWhiteSpace(_serialFields[i].Text))
                {
                    _serialFields[i].Text = client.Config.SerialNumber ?? string.Empty;
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureCellArray();
            for (int i = 0; i < 4; i++)
            {
                var capText = _capacityFields[i].Text.Trim();
                if (!string.IsNullOrWhiteSpace(capText))
                {
                    // Parses with the current culture first and falls back to the invariant
                    // culture. By operator precedence the test is (both parses failed) or value <=
                    // 0, so "0" or "-5" is rejected, while a blank box is never checked and is
                    // saved empty.
                    if (!double.TryParse(capText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value)
                        && !double.TryParse(capText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                        || value <= 0)
                    {
                        MessageBox.Show(this, $"Enter a valid capacity for load cell {i + 1}.", "Load Cell Info", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        _capacityFields[i].Focus();
                        _capacityFields[i].SelectAll();
                        // Every row is checked before any is written, so nothing reaches Info.
                        return;
                    }
                }
            }

            for (int i = 0; i < 4; i++)
            {
                var capText = _capacityFields[i].Text.Trim();
                Info.Cells[i].Type = _typeFields[i].Text.Trim();
                // The capacity is kept as the entered text, not the parsed number, so "2.50" is
                // stored as "2.50".
                Info.Cells[i].CapacityTons = capText;
                Info.Cells[i].SerialNumber = _serialFields[i].Text.Trim();
            }

            Info.PlacementMask = PlacementDiagram.PlacementMask;
            Info.MonitorLocation = MonitorLocationTextBox.Text.Trim();
            Info.OpeningSdau = OpeningSdauTextBox.Text.Trim();
            Info.ShutHeightAdjustment = ShutHeightAdjustmentTextBox.Text.Trim();
            Info.StackupSource = StackupSourceTextBox.Text.Trim();
            Info.XDimensionTypical = XDimensionTextBox.Text.Trim();
            Info.YDimensionTypical = YDimensionTextBox.Text.Trim();
            Info.Completed = true;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// An array of any length other than four is replaced outright and its entries are lost. A
        /// four-element array keeps its entries, and only its null slots get a new LoadCellEntry.
        /// </summary>
        private void EnsureCellArray()
        {
            if (Info.Cells == null || Info.Cells.Length != 4)
            {
                Info.Cells = new[] { new LoadCellEntry(), new LoadCellEntry(), new LoadCellEntry(), new LoadCellEntry() };
            }
            for (int i = 0; i < Info.Cells.Length; i++)
            {
                if (Info.Cells[i] == null) Info.Cells[i] = new LoadCellEntry();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            AppServices.BleOrchestrator.ConfigReceived -= BleOrchestrator_ConfigReceived;
            base.OnClosed(e);
        }
    }
}
