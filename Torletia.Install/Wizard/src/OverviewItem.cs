using System;
using System.Collections.ObjectModel;

namespace Torletia.Install.Wizard
{
	/// <summary>
	/// One line of a closer's overview: a task and whether it will be done.
	/// </summary>
	public class OverviewItem
	{
		private string m_text;
		private bool m_value;

		public OverviewItem(string text, bool value)
		{
			m_text = text;
			m_value = value;
		}

		public string Text
		{
			get { return m_text; }
		}

		public bool Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// The overview items of one closer.
	/// </summary>
	public class OverviewCollection : Collection<OverviewItem>
	{
	}
}
