using System;

namespace Torletia.Install.Wizard.Steps
{
	/// <summary>
	/// The last step after a failed installation.
	/// </summary>
	public class FailureStep : BaseStep
	{
		public FailureStep()
		{
			Text = "Installation failed";
			AddLabel("The installation did not complete. The log file Torletia.Install.log beside the wizard tells why.").Height = 60;
		}
	}
}
