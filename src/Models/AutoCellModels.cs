/*
 * Holds the settings read from an auto-cell device and a bindable list row for each scanned
 * device. AutoCellConfig turns its raw integer capacity into a decimal string using its
 * DecimalPoint count. AutoCellScanItem raises PropertyChanged only when a value actually changes.
 * Assigning a config copies that config's formatted values into the row's display strings, with
 * "—" shown whenever no config or value is available. The row also shows its 48-bit Bluetooth
 * address as colon-separated hex.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using ForceView.Models;

namespace ForceView.Models
{
    public sealed class AutoCellConfig
    {
        public int Capacity { get; set; }
        public int DecimalPoint { get; set; }
        public string DeviceName { get; set; }
        public int Mode { get; set; }
        public AutoCellUnits Units { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Computed on every read from Capacity and DecimalPoint, so it raises no change
        /// notification of its own; AutoCellScanItem copies it when a config is assigned.
        /// </summary>
        public string CapacityDisplay
        {
            get
            {
                return FormatScaledCapacity(this.Capacity, this.DecimalPoint);
            }
        }

        /// <summary>
        /// Places a decimal point so that decimalPoint digits follow it. For example, 12345 with 2
        /// gives "123.45", and a decimalPoint of 0 or less returns the plain integer.
        /// </summary>
        private static string FormatScaledCapacity(int value, int decimalPoint)
        {
            if (decimalPoint <= 0)
            {
                return value.ToString();
            }

            string s = value.ToString();

            // Left-pads with zeros until at least one digit sits before the point. For example, 5
            // with 3 becomes "0005", then "0.005".
            while (s.Length <= decimalPoint)
            {
                s = "0" + s;
            }

            int insertIndex = s.Length - decimalPoint;

            return s.Insert(insertIndex, ".");
        }
    }

    public sealed class AutoCellScanItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _name;
        private short _rssi;
        private string _status;
        private AutoCellConfig _config;

        /// <summary>
        /// The display fields start as "—" so a row shows a placeholder before any config or force
        /// reading arrives.
        /// </summary>
        private string _forceDisplay = "—";
        private string _capacityDisplay = "—";
        private string _decimalPointDisplay = "—";
        private string _serialNumberDisplay = "—";

        private Corner _corner;

        public event PropertyChangedEventHandler PropertyChanged;

        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// Computed from BluetoothAddress on each read; setting BluetoothAddress raises no change
        /// notification.
        /// </summary>
        public string Address
        {
            get
            {
                return FormatBluetoothAddress(this.BluetoothAddress);
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }

            set
            {
                if (this._isSelected == value)
                {
                    return;
                }

                this._isSelected = value;
                this.OnPropertyChanged();
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                if (this._name == value)
                {
                    return;
                }

                this._name = value;
                this.OnPropertyChanged();
            }
        }

        public short Rssi
        {
            get
            {
                return this._rssi;
            }

            set
            {
                if (this._rssi == value)
                {
                    return;
                }

                this._rssi = value;
                this.OnPropertyChanged();
            }
        }

        public string Status
        {
            get
            {
                return this._status;
            }

            set
            {
                if (this._status == value)
                {
                    return;
                }

                this._status = value;
                this.OnPropertyChanged();
            }
        }

        public string ForceDisplay
        {
            get
            {
                return this._forceDisplay;
            }

            set
            {
                if (this._forceDisplay == value)
                {
                    return;
                }

                this._forceDisplay = value;
                this.OnPropertyChanged();
            }
        }

        public string CapacityDisplay
        {
            get
            {
                return this._capacityDisplay;
            }

            set
            {
                if (this._capacityDisplay == value)
                {
                    return;
                }

                this._capacityDisplay = value;
                this.OnPropertyChanged();
            }
        }

        public string DecimalPointDisplay
        {
            get
            {
                return this._decimalPointDisplay;
            }

            set
            {
                if (this._decimalPointDisplay == value)
                {
                    return;
                }

                this._decimalPointDisplay = value;
                this.OnPropertyChanged();
            }
        }

        public string SerialNumberDisplay
        {
            get
            {
                return this._serialNumberDisplay;
            }

            set
            {
                if (this._serialNumberDisplay == value)
                {
                    return;
                }

                this._serialNumberDisplay = value;
                this.OnPropertyChanged();
            }
        }

        public AutoCellConfig Config
        {
            get
            {
                return this._config;
            }

            // There is no equality check here, so assigning the same config again still refreshes
            // the display strings and raises Config. The display setters raise their own
            // notifications only when their text differs.
            set
            {
                this._config = value;

                if (this._config == null)
                {
                    this.CapacityDisplay = "—";
                    this.DecimalPointDisplay = "—";
                    this.SerialNumberDisplay = "—";
                }
                else
                {
                    this.CapacityDisplay = this._config.CapacityDisplay;
                    // Shows the raw DecimalPoint integer, not a formatted value.
                    this.DecimalPointDisplay = this._config.DecimalPoint.ToString();
                    this.SerialNumberDisplay =
                        string.IsNullOrWhiteSpace(this._config.SerialNumber) ? "—" : this._config.SerialNumber;

                    // The config's device name replaces Name only when it is non-blank, so a name
                    // already set on the row survives a config with no name.
                    if (!string.IsNullOrWhiteSpace(this._config.DeviceName))
                    {
                        this.Name = this._config.DeviceName;
                    }
                }

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Copying the handler to a local
        /// keeps a subscriber that leaves between the null check and the call from causing a null
        /// dereference.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler == null)
            {
                return;
            }

            handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Takes the low 48 bits, most significant byte first. For example, 0x001A7DDA7113 gives
        /// "00:1A:7D:DA:71:13"; any bits above bit 47 are ignored.
        /// </summary>
        private static string FormatBluetoothAddress(ulong address)
        {
            return string.Format(
                "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                (address >> 40) & 0xFF,
                (address >> 32) & 0xFF,
                (address >> 24) & 0xFF,
                (address >> 16) & 0xFF,
                (address >> 8) & 0xFF,
                address & 0xFF);
        }

        public Corner Corner
        {
            get => this._corner;
            set
            {
                if (this._corner == value)
                {
                    return;
                }

                this._corner = value;
                this.OnPropertyChanged();
                // CornerDisplay is derived from Corner, so bound views must be told that it
                // changed too.
                this.OnPropertyChanged(nameof(this.CornerDisplay));
            }
        }

        public string CornerDisplay
        {
            get
            {
                return this.Corner == Corner.Unassigned ? "—" : this.Corner.ToString();
            }
        }

        /// <summary>
        /// Returns a new array on each read, listing Unassigned first and then the four corners.
        /// </summary>
        public Corner[] CornerOptions
        {
            get
            {
                return new[]
                {
                    Corner.Unassigned,
                    Corner.LR,
                    Corner.RR,
                    Corner.LF,
                    Corner.RF,
                };
            }
        }
    }
}
