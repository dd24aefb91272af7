using System;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// The last step after a successful installation.
	/// </summary>
	public class FinishedStep : BaseStep
	{
		public FinishedStep()
		{
			Text = "Finished";
			AddLabel("The selected packages were installed. Finish closes the wizard.");
		}
	}
}
