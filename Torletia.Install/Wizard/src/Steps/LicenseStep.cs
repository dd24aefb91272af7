/*
 * Shows a read-only licence text with a check box under it and keeps the wizard's Next button in
 * step with the box, so Next stays off until the box is ticked. The text is read from disk only on
 * the first showing, because afterwards the box is no longer empty.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// Shows the licence agreement (License.txt beside the installer); Next waits until it is accepted.
	/// </summary>
	public class LicenseStep : BaseStep
	{
		private TextBox m_license = new TextBox();
		private CheckBox m_accept = new CheckBox();

		public LicenseStep()
		{
			Text = "Licence agreement";
			PreviousStep = "packages";
			NextStep = "overview";
			m_license.Multiline = true;
			m_license.ReadOnly = true;
			m_license.ScrollBars = ScrollBars.Vertical;
			m_license.Dock = DockStyle.Fill;
			m_accept.Text = "I accept the licence agreement";
			m_accept.Dock = DockStyle.Bottom;
			m_accept.CheckedChanged += new EventHandler(m_accept_CheckedChanged);
			Controls.Add(m_license);
			Controls.Add(m_accept);
		}

		protected internal override void OnShowStep()
		{
			if (m_license.Text.Length == 0)
				m_license.Text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License.txt"));
			// This runs on every showing because Next belongs to the wizard, which other steps
			// change, and a tick given earlier survives going Back and returning.
			Wizard.NextEnabled = m_accept.Checked;
		}

		private void m_accept_CheckedChanged(object sender, EventArgs e)
		{
			Wizard.NextEnabled = m_accept.Checked;
		}
	}
}
