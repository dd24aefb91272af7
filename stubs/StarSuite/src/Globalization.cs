// Stand-in of the StarSuite host's translations: every *.xml file in the application's Lang folder
// holds <text key="...">translation</text> elements. A key with no translation comes back as itself.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace StarSuite.Core.Globalization
{
	public static class GlobalizationHandler
	{
		private static Hashtable m_translations;

		public static string GetTranslation(string key)
		{
			if (m_translations == null)
			{
				Hashtable translations = new Hashtable();
				string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang");
				foreach (string file in Directory.GetFiles(folder, "*.xml"))
				{
					XmlDocument document = new XmlDocument();
					document.Load(file);
					foreach (XmlElement text in document.SelectNodes("//text[@key]"))
						translations[text.GetAttribute("key")] = text.InnerText;
				}
				m_translations = translations;
			}
			return (string)m_translations[key] ?? key;
		}
	}
}
