// Stand-in of the StarSuite host's log: entries are appended to StarSuite.log in the
// application folder.
using System;
using System.IO;

namespace StarSuite.Core
{
	public enum LogEntryType
	{
		Information,
		Warning,
		Error
	}

	public static class LogHandler
	{
		private static readonly object m_lock = new object();

		public static string LogFile
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StarSuite.log"); }
		}

		public static void WriteLogEntry(string message, LogEntryType type)
		{
			lock (m_lock)
				File.AppendAllText(LogFile, String.Format("{0:s} {1}: {2}{3}", DateTime.Now, type, message, Environment.NewLine));
		}
	}
}
