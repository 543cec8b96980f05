/*
 * Serves as a bindable sensor row with the same fields as TonnageSensorEntry plus a deviation
 * display. The string properties turn null into an empty string on both get and set, while
 * DeviationDisplay uses "—" in its place. Each setter raises PropertyChanged with a hard-coded
 * name string, so renaming a property means changing its literal too.
 */
using System.ComponentModel;

namespace ForceView.Models
{
	public sealed class TonnageSensorRow : INotifyPropertyChanged
	{
		private Corner _location;
		private string _ratio;
		private string _filter;
		private string _pointsPerTon;
		private string _balanceResistor;
		private string _gainValue;
		private string _peakVoltage;
		private string _startingTonnage;
		private string _deviationDisplay;

		/// <summary>
		/// This is a plain property that raises no change notification.
		/// </summary>
		public int SensorNumber { get; set; }

		public Corner Location
		{
			get
			{
				return this._location;
			}

			// Only Location skips notifying when the value is unchanged. The string setters below
			// notify on every assignment, even of equal text.
			set
			{
				if (this._location == value)
				{
					return;
				}

				this._location = value;
				this.OnPropertyChanged("Location");
			}
		}

		public string Ratio
		{
			get
			{
				return this._ratio ?? string.Empty;
			}

			set
			{
				this._ratio = value ?? string.Empty;
				this.OnPropertyChanged("Ratio");
			}
		}

		public string Filter
		{
			get
			{
				return this._filter ?? string.Empty;
			}

			set
			{
				this._filter = value ?? string.Empty;
				this.OnPropertyChanged("Filter");
			}
		}

		public string PointsPerTon
		{
			get
			{
				return this._pointsPerTon ?? string.Empty;
			}

			set
			{
				this._pointsPerTon = value ?? string.Empty;
				this.OnPropertyChanged("PointsPerTon");
			}
		}

		public string BalanceResistor
		{
			get
			{
				return this._balanceResistor ?? string.Empty;
			}

			set
			{
				this._balanceResistor = value ?? string.Empty;
				this.OnPropertyChanged("BalanceResistor");
			}
		}

		public string GainValue
		{
			get
			{
				return this._gainValue ?? string.Empty;
			}

			set
			{
				this._gainValue = value ?? string.Empty;
				this.OnPropertyChanged("GainValue");
			}
		}

		public string PeakVoltage
		{
			get
			{
				return this._peakVoltage ?? string.Empty;
			}

			set
			{
				this._peakVoltage = value ?? string.Empty;
				this.OnPropertyChanged("PeakVoltage");
			}
		}

		public string StartingTonnage
		{
			get
			{
				return this._startingTonnage ?? string.Empty;
			}

			set
			{
				this._startingTonnage = value ?? string.Empty;
				this.OnPropertyChanged("StartingTonnage");
			}
		}

		public string DeviationDisplay
		{
			// Returns "—" for null, empty or whitespace-only text. The setter only turns null into
			// "—", so a blank assignment is stored but still reads as "—".
			get
			{
				if (!string.IsNullOrWhiteSpace(this._deviationDisplay))
				{
					return this._deviationDisplay;
				}

				return "—";
			}

			set
			{
				this._deviationDisplay = value ?? "—";
				this.OnPropertyChanged("DeviationDisplay");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copying the handler to a local keeps a subscriber that leaves between the null check and
		/// the call from causing a null dereference.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;

			if (handler == null)
			{
				return;
			}

			handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
