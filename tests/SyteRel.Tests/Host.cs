/*
 * Test helper shared by the core tests. Start runs the module's application start once per
 * process, using a lock and a flag. Standard returns the "Standard" recipient source after that
 * start. Import sets three private static fields of SyteRelFactory by reflection: a UTF-8 stream
 * over the content, a reader on that stream and an empty Hashtable. It then calls the XML or text
 * import directly. Unique keeps names from repeated runs apart.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using StarSuite.Core.Modules;
using SyteRel.Core;
using SyteRel.Core.Data;

namespace SyteRel.Tests
{
	/// <summary>
	/// Starts the module once, as the host does, and imports files behind the licence check.
	/// </summary>
	internal static class Host
	{
		/// <summary>
		/// Guards m_started, so tests that run Start at the same time still start the module only
		/// once.
		/// </summary>
		private static readonly object m_lock = new object();
		private static bool m_started;

		public static IRecipientSource Standard
		{
			get { Start(); return SyteRelModule.GetRecipientSource("Standard"); }
		}

		public static void Start()
		{
			lock (m_lock)
			{
				if (!m_started)
					new SyteRelModule().OnApplicationStart(new ModuleContext());
				m_started = true;
			}
		}

		/// <summary>
		/// Runs SyteRelFactory.ImportRecipients from the line after its licence check.
		/// </summary>
		public static RecipientContainer Import(string name, string content, ISite site = null)
		{
			Start();
			Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
			// The factory reads these private static fields during import, so they are set before
			// either import call.
			Set("m_currentStream", stream);
			Set("m_currentStreamReader", new StreamReader(stream));
			Set("m_attributes", new Hashtable());
			// Any content that begins with "<?xml" goes to the XML import, and everything else
			// goes to the text import.
			return content.StartsWith("<?xml")
				? SyteRelFactory.ImportRecipientsFromXml(name, Standard, site)
				: SyteRelFactory.ImportRecipientsFromText(name, Standard, site);
		}

		private static void Set(string field, object value)
		{
			// GetField returns null for a name that does not exist, so a renamed factory field
			// fails here with a NullReferenceException.
			typeof(SyteRelFactory).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}

		public static string Unique(string prefix)
		{
			// Adds a space and the first eight hex digits of a new GUID to the prefix.
			return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
		}
	}
}
