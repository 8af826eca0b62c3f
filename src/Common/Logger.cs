/*
 * A logger with a private constructor, a static instance field and an event for logged text.
 */
namespace Common
{
	using System;

	class Logger
	{
		private System.IO.StreamWriter LogFile;

		private static Logger _logger;
		
		public event Action<string> LogEvent;

		private Logger()
		{
		}

		public void Print(string text, bool newline = true)
		{
		}
	}
}
