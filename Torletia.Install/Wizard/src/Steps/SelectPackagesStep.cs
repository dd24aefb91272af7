/*
 * The first time it is shown, the step fills a tick list with the installer package rows from the
 * settings. It hands the ticked rows to later steps through SelectedPackages.
 */
using System;
using System.Windows.Forms;
using Torletia.Install.Wizard.Configuration;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// Lets the user tick the packages of the settings to install.
	/// </summary>
	public class SelectPackagesStep : BaseStep
	{
		private CheckedListBox m_packages = new CheckedListBox();

		public SelectPackagesStep()
		{
			Text = "Packages";
			PreviousStep = "sqlserver";
			NextStep = "licensing";
			m_packages.Dock = DockStyle.Fill;
			m_packages.CheckOnClick = true;
			Controls.Add(m_packages);
			AddLabel("Tick the packages to install:");
		}

		/// <summary>
		/// The packages the user ticked.
		/// </summary>
		public SettingsData.InstallerPackageRow[] SelectedPackages
		{
			get
			{
				SettingsData.InstallerPackageRow[] rows = new SettingsData.InstallerPackageRow[m_packages.CheckedItems.Count];
				// CheckedItems follows the list's order, so the rows come out in the order of the
				// settings, not the order in which they were ticked. With nothing ticked, the
				// array is empty.
				m_packages.CheckedItems.CopyTo(rows, 0);
				return rows;
			}
		}

		protected internal override void OnShowStep()
		{
			// The list is filled only once, so ticks survive going Back and then Next again.
			if (m_packages.Items.Count == 0)
			{
				foreach (SettingsData.InstallerPackageRow row in Settings.Data.InstallerPackage.Rows)
					m_packages.Items.Add(row);
			}
		}
	}
}
