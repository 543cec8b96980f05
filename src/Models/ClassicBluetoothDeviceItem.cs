/*
 * Describes a classic Bluetooth device whose ToString returns its name, or its Id when the name is
 * blank.
 */
namespace ForceView.Models
{
	public sealed class ClassicBluetoothDeviceItem
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string ServiceName { get; set; }
		public string Status { get; set; }

		public override string ToString()
		{
			if (!string.IsNullOrWhiteSpace(this.Name))
			{
				return this.Name;
			}

			return this.Id;
		}
	}
}
