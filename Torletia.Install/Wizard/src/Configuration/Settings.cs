using System;
using System.IO;

namespace Torletia.Install.Wizard.Configuration
{
	/// <summary>
	/// The wizard's settings, read from Settings.xml beside the installer.
	/// </summary>
	public sealed class Settings
	{
		/// <summary>
		/// The settings file's name.
		/// </summary>
		public const string FILE_NAME = "Settings.xml";

		private static SettingsData s_data;

		private Settings()
		{
		}

		/// <summary>
		/// Reads the settings file.
		/// </summary>
		public static void LoadSettings()
		{
			SettingsData data = new SettingsData();
			data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FILE_NAME));
			s_data = data;
		}

		/// <summary>
		/// The settings last read.
		/// </summary>
		public static SettingsData Data
		{
			get { return s_data; }
		}

		/// <summary>
		/// Whether the wizard starts at the packages step, without the SQL Server step.
		/// </summary>
		public static bool SkipDefaultSteps
		{
			get { return (bool)s_data.Wizard.Rows[0]["SkipDefaultSteps"]; }
		}

		/// <summary>
		/// Whether the licence step is passed over.
		/// </summary>
		public static bool SkipLicenseStep
		{
			get { return (bool)s_data.Wizard.Rows[0]["SkipLicenseStep"]; }
		}
	}
}
