using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torletia.Install.Wizard.Steps;

namespace Torletia.Install.Wizard
{
	/// <summary>
	/// Whether the user may close the wizard's window.
	/// </summary>
	public enum AllowClose
	{
		/// <summary>The window closes whenever it is asked to.</summary>
		Always,
		/// <summary>Only Cancel and Finish end the wizard.</summary>
		Never
	}

	/// <summary>
	/// A form that shows one named step at a time, with Back, Next and Cancel.
	/// </summary>
	public class BaseWizard : Form
	{
		#region Fields

		protected Label wizardTop;
		protected Panel panelStep;
		protected Button back;
		protected Button next;
		protected Button cancel;

		private Hashtable m_steps = new Hashtable();
		private BaseStep m_currentStep;
		private string m_firstStepName = "";
		private AllowClose m_allowClose = AllowClose.Always;
		private bool m_ending;

		#endregion

		#region Events

		/// <summary>Raised when the form loads, to add the steps.</summary>
		public event EventHandler LoadSteps;
		/// <summary>Raised on Next, before the wizard moves on.</summary>
		public event EventHandler NextClicked;
		/// <summary>Raised on Next at the last step, before the wizard closes.</summary>
		public event EventHandler FinishClicked;

		#endregion

		static BaseWizard()
		{
			log4net.Config.XmlConfigurator.Configure();
		}

		public BaseWizard()
		{
			wizardTop = new Label();
			panelStep = new Panel();
			back = new Button();
			next = new Button();
			cancel = new Button();
			Label line = new Label();

			SuspendLayout();
			ClientSize = new Size(488, 368);
			wizardTop.BackColor = SystemColors.Window;
			wizardTop.Font = new Font(Font, FontStyle.Bold);
			wizardTop.Bounds = new Rectangle(0, 0, 488, 64);
			wizardTop.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			wizardTop.Padding = new Padding(16, 0, 0, 0);
			wizardTop.TextAlign = ContentAlignment.MiddleLeft;
			line.BorderStyle = BorderStyle.Fixed3D;
			line.Bounds = new Rectangle(0, 64, 488, 2);
			panelStep.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			cancel.Bounds = new Rectangle(8, 336, 75, 23);
			cancel.Text = "Cancel";
			cancel.Click += new EventHandler(cancel_Click);
			back.Bounds = new Rectangle(320, 336, 75, 23);
			back.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			back.Text = "< &Back";
			back.Click += new EventHandler(back_Click);
			next.Bounds = new Rectangle(400, 336, 75, 23);
			next.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			next.Text = "&Next >";
			next.Click += new EventHandler(next_Click);
			Controls.AddRange(new Control[] { wizardTop, line, panelStep, back, next, cancel });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ResumeLayout(false);
		}

		#region Properties

		/// <summary>Whether the user may close the window other than by Cancel or Finish.</summary>
		public AllowClose AllowClose
		{
			get { return m_allowClose; }
			set { m_allowClose = value; }
		}

		/// <summary>The step shown when the wizard loads.</summary>
		public string FirstStepName
		{
			get { return m_firstStepName; }
			set { m_firstStepName = value; }
		}

		/// <summary>The step shown now.</summary>
		public BaseStep CurrentStep
		{
			get { return m_currentStep; }
		}

		/// <summary>Whether the Next button can be clicked.</summary>
		public bool NextEnabled
		{
			get { return next.Enabled; }
			set { next.Enabled = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Adds a step under a name, in place of any step of that name.
		/// </summary>
		public void AddStep(string name, BaseStep step)
		{
			BaseStep old = GetStep(name);
			if (old != null)
				panelStep.Controls.Remove(old);
			step.Wizard = this;
			step.Dock = DockStyle.Fill;
			step.Visible = false;
			panelStep.Controls.Add(step);
			m_steps[name] = step;
		}

		/// <summary>
		/// The step of that name, or null.
		/// </summary>
		public BaseStep GetStep(string name)
		{
			return name == null ? null : (BaseStep)m_steps[name];
		}

		/// <summary>
		/// Shows the step of that name.
		/// </summary>
		public void MoveTo(string name)
		{
			BaseStep step = GetStep(name);
			if (step == null)
				throw new ArgumentException(String.Format("There is no step '{0}'.", name), "name");
			if (m_currentStep != null)
				m_currentStep.Visible = false;
			m_currentStep = step;
			step.Visible = true;
			wizardTop.Text = step.Text;
			back.Enabled = !String.IsNullOrEmpty(step.PreviousStep);
			next.Enabled = true;
			next.Text = String.IsNullOrEmpty(step.NextStep) ? "&Finish" : "&Next >";
			step.OnShowStep();
		}

		/// <summary>
		/// Moves on along the current step's NextStep, passing over skipped steps; at the last
		/// step it finishes.
		/// </summary>
		public void Next()
		{
			if (NextClicked != null)
				NextClicked(this, EventArgs.Empty);
			string name = Follow(m_currentStep.NextStep, true);
			if (String.IsNullOrEmpty(name))
			{
				if (FinishClicked != null)
					FinishClicked(this, EventArgs.Empty);
				m_ending = true;
				Close();
			}
			else
			{
				MoveTo(name);
			}
		}

		/// <summary>
		/// Moves back along the current step's PreviousStep, passing over skipped steps.
		/// </summary>
		public void Back()
		{
			MoveTo(Follow(m_currentStep.PreviousStep, false));
		}

		private string Follow(string name, bool forward)
		{
			BaseStep step = GetStep(name);
			while (step != null && step.SkipStep)
			{
				name = forward ? step.NextStep : step.PreviousStep;
				step = GetStep(name);
			}
			return name;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (LoadSteps != null)
				LoadSteps(this, EventArgs.Empty);
			MoveTo(m_firstStepName);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (m_allowClose == AllowClose.Never && !m_ending)
				e.Cancel = true;
			base.OnClosing(e);
		}

		private void cancel_Click(object sender, EventArgs e)
		{
			m_ending = true;
			Close();
		}

		private void back_Click(object sender, EventArgs e)
		{
			Back();
		}

		private void next_Click(object sender, EventArgs e)
		{
			Next();
		}

		#endregion
	}
}
