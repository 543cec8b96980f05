/*
 * Declares model enumerations with explicit integer values, so each member's number stays fixed.
 */
namespace ForceView.Models
{
	public enum AutoCellUnits
	{
		UsTons = 0,
		MetricTons = 1,
		Kilonewtons = 2
	}

	public enum CalibrationReadingSource
	{
		ConnectedDevice = 0,
		ManualEntry = 1
	}

	public enum CapacityUnit
	{
		UsTons = 0,
		MetricTons = 1,
		Kilonewtons = 2
	}

	public enum Corner
	{
		/// <summary>
		/// Unassigned is 0, the default value of a new Corner.
		/// </summary>
		Unassigned = 0,
		LR = 1,
		RR = 2,
		LF = 3,
		RF = 4
	}

	public enum SignatureXAxisType
	{
		Unknown = 0,
		PositionDegrees = 1,
		TimeMilliseconds = 2
	}
}
