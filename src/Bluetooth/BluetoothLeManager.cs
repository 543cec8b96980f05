using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using ForceView.Models;

namespace ForceView.Bluetooth
{
	/// <summary>Event args for a force change reported by a BLE sensor.</summary>
	public sealed class BleForceChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The properties are set only here, so every handler sees the same values once the event
		/// is raised.
		/// </summary>
		public BleForceChangedEventArgs(ulong bluetoothAddress, float tons)
		{
			BluetoothAddress = bluetoothAddress;
			Tons = tons;
		}

		/// <summary>
		/// The sensor's Bluetooth address as a 64-bit integer, which is the form the Windows
		/// Bluetooth APIs use.
		/// </summary>
		public ulong BluetoothAddress { get; private set; }
		public float Tons { get; private set; }
	}

	/// <summary>Event args for config received from a device.</summary>
	public sealed class BleConfigReceivedEventArgs : EventArgs
	{
		public BleConfigReceivedEventArgs(ulong bluetoothAddress, AutoCellConfig config)
		{
			BluetoothAddress = bluetoothAddress;
			Config = config;
		}

		public ulong BluetoothAddress { get; private set; }
		public AutoCellConfig Config { get; private set; }
	}

	/// <summary>Event args for BLE connection state change (Connecting, Connected, Disconnected, ConnectionLost).</summary>
	public sealed class BleConnectionStateEventArgs : EventArgs
	{
		public BleConnectionStateEventArgs(ulong bluetoothAddress, BleConnectionState state)
		{
			BluetoothAddress = bluetoothAddress;
			State = state;
		}

		public ulong BluetoothAddress { get; private set; }
		public BleConnectionState State { get; private set; }
	}

	/// <summary>Event args for BLE error.</summary>
	public sealed class BleErrorEventArgs : EventArgs
	{
		public BleErrorEventArgs(ulong bluetoothAddress, string message, Exception exception)
		{
			BluetoothAddress = bluetoothAddress;
			Message = message;
			Exception = exception;
		}

		public ulong BluetoothAddress { get; private set; }
		public string Message { get; private set; }
		public Exception Exception { get; private set; }
	}

	/// <summary>
	/// BLE GATT connection state for a single force sensor.
	/// </summary>
	public enum BleConnectionState
	{
		/// <summary>
		/// This is listed first so it is the zero value, and an unset state reads as Disconnected.
		/// </summary>
		Disconnected,
		Connecting,
		Connected,
		/// <summary>
		/// An established link dropped without the program asking for it; the orchestrator then
		/// tries to reconnect.
		/// </summary>
		ConnectionLost
	}
}
