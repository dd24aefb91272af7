/*
 * Collects the database connection string and the site's web folder. The connection string is not
 * held here: every edit of its box is copied at once into DatabaseHelper.ConnectionString, which
 * the closer step later opens. The web folder starts as the current directory and is read through
 * IISPath.
 */
using System;
using System.Windows.Forms;
using Torletia.Install.Wizard.Data;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// Asks for the site's database and its web folder.
	/// </summary>
	public class SelectSQLAndIISStep : BaseStep
	{
		private TextBox m_connectionString = new TextBox();
		private TextBox m_iisPath = new TextBox();

		public SelectSQLAndIISStep()
		{
			Text = "Database and web folder";
			NextStep = "packages";
			m_iisPath.Dock = DockStyle.Top;
			m_iisPath.Text = Environment.CurrentDirectory;
			Controls.Add(m_iisPath);
			AddLabel("The web folder of the site:").Height = 20;
			m_connectionString.Dock = DockStyle.Top;
			// The handler is attached before the default text is set, so setting the default
			// already copies it into DatabaseHelper. In the other order, the shared string would
			// stay unset until the user typed.
			m_connectionString.TextChanged += new EventHandler(m_connectionString_TextChanged);
			m_connectionString.Text = "Data Source=localhost;Initial Catalog=StarSuite;User ID=sa;Password=";
			Controls.Add(m_connectionString);
			AddLabel("The connection string of the site's SQL Server database:");
		}

		/// <summary>
		/// The web folder of the site.
		/// </summary>
		public string IISPath
		{
			get { return m_iisPath.Text; }
			set { m_iisPath.Text = value; }
		}

		private void m_connectionString_TextChanged(object sender, EventArgs e)
		{
			DatabaseHelper.ConnectionString = m_connectionString.Text;
		}
	}
}
