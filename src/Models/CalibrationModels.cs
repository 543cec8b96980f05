/*
 * Defines the calibration draft as a tree of plain data sections: customer and press details,
 * monitor settings, load cells, sensors, a checklist, a captured signature and a list of hits.
 * Each constructor fills its sections and arrays with fresh empty instances, so code reading a new
 * draft finds no null sections or slots. TonnageSignatureInfo keeps five channels of samples
 * against one X series and can be emptied in place. Each CalibrationHitRecord pairs one monitor
 * snapshot with one load cell snapshot and derives their difference from channel 0 of each.
 */
using System;
using System.Collections.Generic;
using ForceView.Bluetooth;

namespace ForceView.Models
{
	public sealed class CalibrationDraft
	{
		/// <summary>
		/// Both reading sources start as ConnectedDevice. CompletedAt stays null and
		/// LinearityApproved stays false until set, and CreatedAt uses local time.
		/// </summary>
		public CalibrationDraft()
		{
			this.CustomerPressInfo = new CustomerPressInfo();
			this.TonnageMonitorInfo = new TonnageMonitorInfo();
			this.LoadCellInfo = new LoadCellInfo();
			this.TonnageSensorsInfo = new TonnageSensorsInfo();
			this.CalibrationChecklistInfo = new CalibrationChecklistInfo();
			this.TonnageSignatureInfo = new TonnageSignatureInfo();
			this.TonnageMonitorReadingSource = CalibrationReadingSource.ConnectedDevice;
			this.LoadCellReadingSource = CalibrationReadingSource.ConnectedDevice;
			this.HitRecords = new List<CalibrationHitRecord>();
			this.IsCompleted = false;
			this.CreatedAt = DateTime.Now;
		}
		public DateTime CreatedAt { get; set; }
		public CustomerPressInfo CustomerPressInfo { get; set; }
		public TonnageMonitorInfo TonnageMonitorInfo { get; set; }
		public LoadCellInfo LoadCellInfo { get; set; }
		public TonnageSensorsInfo TonnageSensorsInfo { get; set; }
		public CalibrationChecklistInfo CalibrationChecklistInfo { get; set; }
		public TonnageSignatureInfo TonnageSignatureInfo { get; set; }
		public CalibrationReadingSource TonnageMonitorReadingSource { get; set; }
		public CalibrationReadingSource LoadCellReadingSource { get; set; }
		public List<CalibrationHitRecord> HitRecords { get; set; }
		public bool LinearityApproved { get; set; }
		public bool IsCompleted { get; set; }
		public DateTime? CompletedAt { get; set; }
	}

	public sealed class CustomerPressInfo
	{
		public string Company { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public string City { get; set; } = string.Empty;
		public string State { get; set; } = string.Empty;
		public string Zip { get; set; } = string.Empty;
		public string Contact { get; set; } = string.Empty;
		public string Phone { get; set; } = string.Empty;
		public string ServiceOrder { get; set; } = string.Empty;
		public string CalibratedBy { get; set; } = string.Empty;
		/// <summary>
		/// Defaults to the local date when the object is built, not when it is saved.
		/// </summary>
		public DateTime CalibrationDate { get; set; } = DateTime.Today;
		public string PressManufacturer { get; set; } = string.Empty;
		public string PressNumber { get; set; } = string.Empty;
		public string PressModel { get; set; } = string.Empty;
		public string PressCapacity { get; set; } = string.Empty;
		public CapacityUnit PressCapacityUnit { get; set; }
	}

	public sealed class TonnageMonitorInfo
	{
		public TonnageMonitorInfo()
		{
			// Gives a 3-by-4 grid of flags, all false at first.
			this.SensorSignal = new bool[3, 4];
		}
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
		public string StatusUponArrival { get; set; } = string.Empty;
		public string Notes { get; set; } = string.Empty;

		public string ZtThHL { get; set; } = string.Empty;
		public string ZtOffAz { get; set; } = string.Empty;
		public string ZtOffPrb { get; set; } = string.Empty;
		public string ZtTrkPeak { get; set; } = string.Empty;
		public string ZtZroGain { get; set; } = string.Empty;

		public string ResolverMasterSlave { get; set; } = string.Empty;
		public string ResolverRotation4 { get; set; } = string.Empty;
		public string ResolverStat1Div2 { get; set; } = string.Empty;
		public string ResolverStat1Div3 { get; set; } = string.Empty;
		public string ResolverStat1Div5 { get; set; } = string.Empty;
		public string ResolverStat2Div2 { get; set; } = string.Empty;
		public string ResolverStat2Div3 { get; set; } = string.Empty;
		public string ResolverStat2Div5 { get; set; } = string.Empty;

		public string TtRunCal { get; set; } = string.Empty;
		public string TtGainZero { get; set; } = string.Empty;
		public string TtTrackPeak { get; set; } = string.Empty;
		public string TtNormallyClosedOpen { get; set; } = string.Empty;

		public string OtherSettings { get; set; } = string.Empty;

		public bool[,] SensorSignal { get; set; }
	}

	public sealed class LoadCellInfo
	{
		public LoadCellInfo()
		{
			// Always starts with four empty entries, so code can index 0 to 3 without null checks.
			this.Cells = new LoadCellEntry[]
			{
				new LoadCellEntry(),
				new LoadCellEntry(),
				new LoadCellEntry(),
				new LoadCellEntry()
			};
		}

		public string MonitorLocation { get; set; } = string.Empty;

		public string OpeningSdau { get; set; } = string.Empty;
		public string ShutHeightAdjustment { get; set; } = string.Empty;
		public string StackupSource { get; set; } = string.Empty;

		public string XDimensionTypical { get; set; } = string.Empty;
		public string YDimensionTypical { get; set; } = string.Empty;

		public int PlacementMask { get; set; } = 0;
		public LoadCellEntry[] Cells { get; set; }

		public bool Completed { get; set; } = false;
	}

	public sealed class LoadCellEntry
	{
		public string Type { get; set; } = string.Empty;
		public string CapacityTons { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
	}

	public sealed class TonnageSensorsInfo
	{
		public TonnageSensorsInfo()
		{
			// The four sensors are pre-tagged LR, RR, LF and RF, in that order.
			this.Sensors = new TonnageSensorEntry[]
			{
				new TonnageSensorEntry { Location = Corner.LR },
				new TonnageSensorEntry { Location = Corner.RR },
				new TonnageSensorEntry { Location = Corner.LF },
				new TonnageSensorEntry { Location = Corner.RF },
			};
			this.GainMode = "V-DC";
		}
		public TonnageSensorEntry[] Sensors { get; set; }
		public string GainMode { get; set; }
		/// <summary>
		/// Unlike GainMode, this has no initializer and starts as null.
		/// </summary>
		public string Comments { get; set; }
		public bool Completed { get; set; }
	}

	public sealed class TonnageSensorEntry
	{
		public Corner Location { get; set; }
		public string Ratio { get; set; } = string.Empty;
		public string Filter { get; set; } = string.Empty;
		public string PointsPerTon { get; set; } = string.Empty;
		public string BalanceResistor { get; set; } = string.Empty;
		public string GainValue { get; set; } = string.Empty;
		public string PeakVoltage { get; set; } = string.Empty;
		public string StartingTonnage { get; set; } = string.Empty;
	}

	public sealed class CalibrationChecklistInfo
	{
		public string SensorsTorqued { get; set; } = string.Empty;
		public string Trigger { get; set; } = string.Empty;
		public string PressStopsWithAlarm { get; set; } = string.Empty;
		public string CalibrationInsertFilledOut { get; set; } = string.Empty;
		public string CalibrationStickerApplied { get; set; } = string.Empty;
		public string SignatureCapturedAttached { get; set; } = string.Empty;
		public string TriggerSetting { get; set; } = string.Empty;
		public string DelaySetting { get; set; } = string.Empty;
		public string CalibrationMethod { get; set; } = string.Empty;
		public string CommunicationAddress { get; set; } = string.Empty;
		public bool Completed { get; set; } = false;
	}

	public sealed class TonnageSignatureInfo
	{
		/// <summary>
		/// These values must match the ones set by Clear so that a cleared signature looks like a
		/// new one.
		/// </summary>
		public TonnageSignatureInfo()
		{
			this.XValues = new double[0];
			this.Channels = CreateChannelArrays();
			this.CcmChannels = CreateChannelArrays();
			this.Capacities = new double[5];
			this.Protocol = TonnageMonitorProtocolType.Unknown;
			this.XAxisType = SignatureXAxisType.Unknown;
		}

		public TonnageMonitorProtocolType Protocol { get; set; }
		public SignatureXAxisType XAxisType { get; set; }
		public double[] XValues { get; set; }
		public double[][] Channels { get; set; }
		public double[][] CcmChannels { get; set; }
		public double[] Capacities { get; set; }
		public int DecimalPoint { get; set; }
		public int LostSamples { get; set; }
		public int SampleRate { get; set; }
		public int PointCount { get; set; }
		public double XInterval { get; set; }
		public DateTime? CapturedAt { get; set; }
		public bool Approved { get; set; }

		/// <summary>
		/// Returns true only when there is at least one X value and at least one primary channel is
		/// non-empty. CcmChannels, Capacities and whether the array lengths match are not checked.
		/// </summary>
		public bool HasData()
		{
			if (this.XValues == null || this.XValues.Length == 0 || this.Channels == null)
			{
				return false;
			}

			for (int i = 0; i < this.Channels.Length; i++)
			{
				if (this.Channels[i] != null && this.Channels[i].Length > 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Assigns new arrays instead of emptying the existing ones, so any array reference taken
		/// earlier still holds the old samples.
		/// </summary>
		public void Clear()
		{
			this.Protocol = TonnageMonitorProtocolType.Unknown;
			this.XAxisType = SignatureXAxisType.Unknown;
			this.XValues = new double[0];
			this.Channels = CreateChannelArrays();
			this.CcmChannels = CreateChannelArrays();
			this.Capacities = new double[5];
			this.DecimalPoint = 0;
			this.LostSamples = 0;
			this.SampleRate = 0;
			this.PointCount = 0;
			this.XInterval = 0.0;
			this.CapturedAt = null;
			this.Approved = false;
		}

		/// <summary>
		/// Builds five separate empty arrays on each call, so Channels and CcmChannels never share
		/// an array.
		/// </summary>
		private static double[][] CreateChannelArrays()
		{
			return new double[][]
			{
				new double[0],
				new double[0],
				new double[0],
				new double[0],
				new double[0]
			};
		}
	}

	public sealed class CalibrationHitRecord
	{
		public CalibrationHitRecord()
		{
			this.TonnageMonitor = new CalibrationReadingSnapshot();
			this.LoadCells = new CalibrationReadingSnapshot();
			this.RecordedAt = DateTime.Now;
		}
		public int HitNumber { get; set; }
		public CalibrationReadingSnapshot TonnageMonitor { get; set; }
		public CalibrationReadingSnapshot LoadCells { get; set; }
		public DateTime RecordedAt { get; set; }
		/// <summary>
		/// MonitorTotal and LoadCellTotal both read channel 0 of their snapshot.
		/// </summary>
		public double MonitorTotal => GetChannel(TonnageMonitor, 0);
		public double LoadCellTotal => GetChannel(LoadCells, 0);
		public double Difference => this.MonitorTotal - this.LoadCellTotal;
		public double DifferencePercent
		{
			get
			{
				// A load cell total closer to zero than 1e-6 returns 0 instead of dividing by it.
				// Otherwise, for example, a monitor reading of 102 against a load cell reading of
				// 100 gives 2 / 100 × 100 = 2.0.
				if (Math.Abs(this.LoadCellTotal) < 0.000001)
				{
					return 0.0;
				}

				return (this.Difference / this.LoadCellTotal) * 100.0;
			}
		}
		/// <summary>
		/// Returns 0 for a null snapshot, null channels or an out-of-range index, so the totals
		/// never throw.
		/// </summary>
		private static double GetChannel(CalibrationReadingSnapshot reading, int index)
		{
			if (reading == null || reading.Channels == null || index < 0 || index >= reading.Channels.Length)
			{
				return 0.0;
			}

			return reading.Channels[index];
		}
	}
	public sealed class CalibrationReadingSnapshot
	{
		public CalibrationReadingSnapshot()
		{
			// The five-slot array can't be replaced from outside, so callers write its elements in
			// place. Timestamp records when the snapshot was built.
			this.Channels = new double[5];
			this.Timestamp = DateTime.Now;
		}
		public double[] Channels { get; private set; }
		public CalibrationReadingSource Source { get; set; }
		public DateTime Timestamp { get; set; }
	}
	/// <summary>
	/// Gives a summary of a session as separate fields; nothing here links them to a
	/// CalibrationDraft.
	/// </summary>
	public sealed class CalibrationSessionInfo
	{
		public string SessionId { get; set; }
		public string SessionName { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime ModifiedAt { get; set; }
		public bool IsCompleted { get; set; }
		public int HitCount { get; set; }
		public string Company { get; set; }
		public string PressNumber { get; set; }
	}
}
