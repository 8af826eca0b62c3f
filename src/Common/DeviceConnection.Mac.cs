/*
 * Keeps tablet connection state: a logger, a string set of device identifiers and one stored
 * progress callback. A nested static helper holds a process list, a scheduler and a logging
 * callback. The private constructor lets only this class create instances.
 */
namespace Common
{
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Utils;
using System.Diagnostics;

internal class DeviceConnection
{
	static DeviceConnection _instance;

	Logger logger = new Logger("Device", "Tablet");

	HashSet<string> busyDevices = new HashSet<string>();

	Action<string> eo;

	/// <summary>
	/// Adding a handler replaces any earlier one instead of combining them, and removing any
	/// handler clears the stored callback.
	/// </summary>
	public event Action<string> UploadProgressOnPort {
		add {
			eo = value;
		}
		remove {
			eo = null;
		}
	}

	public static int PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS = 1;

	/// <summary>Private constructor to prevent from instantiation.</summary>
	private DeviceConnection() {}

	private static class ProcessHandler
	{
		private static List<Process> processList = new List<Process>();
		private static TaskScheduler mainTaskScheduler;
		static bool _Disposing = false;

		static Action<string> LogEvent;

		public static void SetMainThread()
		{
		}

		/// <summary>
		/// Handler for the COM executable's StandardOutput
		/// </summary>
		public static void defaultStdoutHandler(object sender, DataReceivedEventArgs stdout, object userData)
		{

		}

		/// <summary>
		/// Matches defaultStdoutHandler's signature: the standard output event arguments plus a
		/// caller-supplied userData object.
		/// </summary>
		public delegate void COMStdOutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData);
	}
}
}
