using System;

namespace Torletia.Install.Wizard
{
	/// <summary>
	/// Writes the installer's log through log4net.
	/// </summary>
	public sealed class Debug
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Debug));

		private Debug()
		{
		}

		/// <summary>
		/// Logs a formatted information message.
		/// </summary>
		public static void LogInfoFormat(string format, params object[] args)
		{
			log.InfoFormat(format, args);
		}

		/// <summary>
		/// Logs an error with its exception.
		/// </summary>
		public static void LogError(string message, Exception ex)
		{
			log.Error(message, ex);
		}
	}
}
