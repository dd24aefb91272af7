using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using Torletia.Install.Wizard.Controls;
using Torletia.Install.Wizard.Data;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// Runs the closers of the overview in one transaction, then moves to "finished", or on an
	/// error rolls back and moves to "failure".
	/// </summary>
	public class CloserStep : BaseStep, IProgressForm
	{
		private ProgressBar m_progress = new ProgressBar();
		private Label m_text;

		public CloserStep()
		{
			Text = "Installing";
			NextStep = "finished";
			m_progress.Dock = DockStyle.Top;
			Controls.Add(m_progress);
			m_text = AddLabel("");
		}

		/// <summary>
		/// Shows the progress of the running closer.
		/// </summary>
		public void SetProgress(int percent, string text)
		{
			m_progress.Value = Math.Max(0, Math.Min(100, percent));
			if (text != null)
				m_text.Text = text;
			Paint(Wizard);
		}

		/// <summary>
		/// Paints a control and its children now, as the closers run on the UI thread.
		/// </summary>
		private static void Paint(Control control)
		{
			control.Invalidate();
			control.Update();
			foreach (Control child in control.Controls)
				Paint(child);
		}

		protected internal override void OnShowStep()
		{
			Wizard.NextEnabled = false;
			SqlConnection connection = new SqlConnection(DatabaseHelper.ConnectionString);
			SqlTransaction transaction = null;
			try
			{
				SetProgress(0, "Connecting to the database...");
				connection.Open();
				transaction = connection.BeginTransaction();
				foreach (CloserBase closer in ((OverviewStep)Wizard.GetStep("overview")).Closers)
					closer.Execute(transaction, this);
				transaction.Commit();
			}
			catch (Exception ex)
			{
				Debug.LogError("The installation failed.", ex);
				if (transaction != null)
					transaction.Rollback();
				Wizard.MoveTo("failure");
				return;
			}
			finally
			{
				connection.Close();
			}
			Wizard.MoveTo("finished");
		}
	}
}
