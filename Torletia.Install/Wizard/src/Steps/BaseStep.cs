using System;
using System.Drawing;
using System.Windows.Forms;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// A step of the wizard; its Text is the title shown above it.
	/// </summary>
	public class BaseStep : UserControl
	{
		private string m_previousStep = "";
		private string m_nextStep = "";
		private bool m_skipStep;
		private BaseWizard m_wizard;

		/// <summary>The step Back goes to; empty where there is none.</summary>
		public string PreviousStep
		{
			get { return m_previousStep; }
			set { m_previousStep = value; }
		}

		/// <summary>The step Next goes to; empty at the last step.</summary>
		public string NextStep
		{
			get { return m_nextStep; }
			set { m_nextStep = value; }
		}

		/// <summary>Whether Next and Back pass over this step.</summary>
		public bool SkipStep
		{
			get { return m_skipStep; }
			set { m_skipStep = value; }
		}

		/// <summary>The wizard the step was added to.</summary>
		public BaseWizard Wizard
		{
			get { return m_wizard; }
			internal set { m_wizard = value; }
		}

		/// <summary>
		/// Called when the wizard shows the step.
		/// </summary>
		protected internal virtual void OnShowStep()
		{
		}

		/// <summary>
		/// Adds a label of the given text at the top of the step.
		/// </summary>
		protected Label AddLabel(string text)
		{
			Label label = new Label();
			label.Text = text;
			label.Dock = DockStyle.Top;
			label.Height = 40;
			Controls.Add(label);
			return label;
		}
	}
}
