/*
 * Each time the step is shown, it creates one closer object for every package ticked on the
 * "packages" step. It then lists each package's name, followed by its closer's overview lines
 * marked yes or no. The closers are kept in Closers, in the same order as the ticked packages, for
 * the closer step to run.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Torletia.Install.Wizard.Configuration;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// Creates the closers of the selected packages and lists what each will do.
	/// </summary>
	public class OverviewStep : BaseStep
	{
		private ListBox m_overview = new ListBox();
		private CloserBase[] m_closers = new CloserBase[0];

		public OverviewStep()
		{
			Text = "Overview";
			NextStep = "closer";
			m_overview.Dock = DockStyle.Fill;
			Controls.Add(m_overview);
			AddLabel("Next installs the selected packages as follows:");
		}

		/// <summary>
		/// The closers of the selected packages, in their order.
		/// </summary>
		internal CloserBase[] Closers
		{
			get { return m_closers; }
		}

		protected internal override void OnShowStep()
		{
			SettingsData.InstallerPackageRow[] packages = ((SelectPackagesStep)Wizard.GetStep("packages")).SelectedPackages;
			// The array is rebuilt on every showing, so going Back and changing the ticks gives
			// fresh closers and drops those made before.
			m_closers = new CloserBase[packages.Length];
			m_overview.Items.Clear();
			for (int i = 0; i < packages.Length; i++)
			{
				Debug.LogInfoFormat("Creating closer '{0}, {1}'.", packages[i].CloserClassName, packages[i].CloserAssemblyName);
				// The true argument makes a class that cannot be found throw instead of giving
				// null.
				Type type = Assembly.Load(packages[i].CloserAssemblyName).GetType(packages[i].CloserClassName, true);
				// The closer class needs a public constructor that takes the wizard as its one
				// argument; without one, CreateInstance throws.
				m_closers[i] = (CloserBase)Activator.CreateInstance(type, new object[] { Wizard });
				m_overview.Items.Add(packages[i].Name);
				foreach (OverviewItem item in m_closers[i].GetOverview())
					m_overview.Items.Add(String.Format("    {0}: {1}", item.Text, item.Value ? "yes" : "no"));
			}
		}
	}
}
