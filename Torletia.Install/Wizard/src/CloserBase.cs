using System;
using System.Data.SqlClient;
using System.IO;
using Torletia.Install.Wizard.Controls;

namespace Torletia.Install.Wizard
{
	/// <summary>
	/// Base class of a package's closer: the code that installs the package.
	/// </summary>
	public abstract class CloserBase
	{
		private BaseWizard m_wizard;

		protected CloserBase(BaseWizard wizard)
		{
			m_wizard = wizard;
		}

		/// <summary>
		/// The wizard that runs this closer.
		/// </summary>
		public BaseWizard Wizard
		{
			get { return m_wizard; }
		}

		/// <summary>
		/// The version this closer installs.
		/// </summary>
		public abstract Version InstallVersion { get; }

		/// <summary>
		/// The name of the installed component; it names the version identifier too.
		/// </summary>
		public abstract string BaseName { get; }

		/// <summary>
		/// Lists what Execute will do.
		/// </summary>
		public abstract OverviewCollection GetOverview();

		/// <summary>
		/// Installs the package; database work runs inside the given transaction.
		/// </summary>
		public abstract void Execute(SqlTransaction transaction, IProgressForm progressForm);

		/// <summary>
		/// The version of this component installed in a web folder, or null where there is none.
		/// </summary>
		protected Version GetInstalledVersionIdentifier(string path)
		{
			string file = GetVersionIdentifierPath(path);
			if (!File.Exists(file))
				return null;
			return new Version(File.ReadAllText(file).Trim());
		}

		/// <summary>
		/// Records InstallVersion as the version of this component installed in a web folder.
		/// </summary>
		protected void UpdateInstalledVersionIdentifier(string path)
		{
			File.WriteAllText(GetVersionIdentifierPath(path), InstallVersion.ToString());
		}

		private string GetVersionIdentifierPath(string path)
		{
			return Path.Combine(path, BaseName + ".version");
		}
	}
}
