using System;

namespace Torletia.Install.Wizard.Controls
{
	/// <summary>
	/// Shows the progress of a running closer.
	/// </summary>
	public interface IProgressForm
	{
		/// <summary>
		/// Sets the progress in percent and the text beside it; a null text keeps the last one.
		/// </summary>
		void SetProgress(int percent, string text);
	}
}
