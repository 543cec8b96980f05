/*
 * Declares the connection states, the protocol variants and the protocol contracts for a classic
 * serial link to a tonnage monitor: one interface detects the protocol and reads peaks and
 * signatures, while separate interfaces cover simulated peak writes and PPT reads and writes.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using ForceView.Models;

namespace ForceView.Bluetooth
{
	/// <summary>
	/// Connection state for classic Bluetooth SPP to Tonnage Monitor Device.
	/// </summary>
	public enum ClassicConnectionState
	{
		Disconnected,
		Connecting,
		Connected
	}

	public enum TonnageMonitorProtocolType
	{
		Unknown,
		Rv2,
		Rv1
	}

	public interface ITonnageMonitorProtocol
	{
		TonnageMonitorProtocolType ProtocolType { get; }
		bool IsDetected { get; }
		Task DetectAsync();
		Task<TonnageMonitorReading> ReadPeakAsync();
		Task<TonnageSignatureInfo> ReadSignatureAsync();
	}

	public interface ITonnageMonitorSimulationProtocol
	{
		/// <summary>
		/// Takes five channel values, ch0 through ch4, whereas the PPT write below takes only ch1
		/// through ch4.
		/// </summary>
		Task WriteSimulatedPeaksAsync(double ch0, double ch1, double ch2, double ch3, double ch4);
	}

	public interface ITonnageMonitorPptProtocol
	{
		Task<TonnageMonitorPptInfo> ReadPptAsync();
		Task WritePptAsync(double ch1, double ch2, double ch3, double ch4);
	}
}
