namespace Common
{
	using System.Text.RegularExpressions;

	public class Utils
	{
		/// <summary>
		/// Sentinel version value that callers compare against a parsed version.
		/// </summary>
		public static ulong INVALID_VERSION;
		private static Regex versionRegex;
		private static Regex versionRegex3;

		/// <summary>
		/// Outcome of an operation: a success flag with an error message, also kept in tabbed form
		/// for nested output.
		/// </summary>
		public class Result
		{
			/// <summary>Initializes a new instance of the <see cref="Result" /> class.
			/// </summary>
			private Result(bool success, string error)
			{
			}

			public bool Success { get; }

			public string Error { get; }

			public string TabbedError { get; }
		}

		/// <summary>
		/// Same outcome as Result, plus a Data payload for the successful case.
		/// </summary>
		public class Result<T>
		{
			/// <summary>Initializes a new instance of the <see cref="Result" /> class.
			/// </summary>
			private Result(T data, bool success, string error)
			{
			}

			public bool Success { get; }

			public string Error { get; }

			public string TabbedError { get; }

			public T Data { get; }
		}
	}
}
