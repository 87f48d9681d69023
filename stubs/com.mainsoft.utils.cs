// Stand-in for the maker's utility library (com.mainsoft.utils, com.mainsoft.utils.log), which
// can't be had here: only the members that AutoPDFSave calls.
using System;

namespace com.mainsoft.utils
{
	public static class CultureUtils
	{
		public static bool NotEmpty(string value)
		{
			return !string.IsNullOrEmpty(value);
		}
	}
}

namespace com.mainsoft.utils.log
{
	// Writes each line to standard error with its level.
	public static class Logger
	{
		public static void Debug(string message)
		{
			Write("DEBUG", message);
		}

		public static void Debug(string format, params object[] args)
		{
			Write("DEBUG", string.Format(format, args));
		}

		public static void Error(Exception ex, string message)
		{
			Write("ERROR", message + ": " + ex);
		}

		private static void Write(string level, string message)
		{
			Console.Error.WriteLine(level + " " + message);
		}
	}
}
