namespace Common
{
	using System;

	/// <summary>
	/// Connected headset: its port, firmware version and read settings.
	/// </summary>
	class Device
	{
		public string ComPort;
		public ulong Version;
		public DeviceConfig config;

		/// <summary>Initializes a new instance of the <see cref="Device" /> class.
		/// </summary>
		public Device(string ComPort)
		{
		}
	}
}
