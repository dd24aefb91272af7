// Stand-in of the CMS's pages: a page is one of the plain pages served by the site itself, each
// listed in the data file ~/cms/pages.txt (id, parent id, name, path of the page on this site).
using System;
using System.Collections;
using System.IO;
using System.Web.Hosting;
using EPiServer.Core;

namespace EPiServer.Core
{
	public class PageReference
	{
		private int m_id;

		public PageReference(int id)
		{
			m_id = id;
		}

		public int ID
		{
			get { return m_id; }
		}
	}

	public class PageData
	{
		internal int Parent;
		internal string Name;
		internal string Path;
		private PageReference m_link;

		internal PageData(int id, int parent, string name, string path)
		{
			m_link = new PageReference(id);
			Parent = parent;
			Name = name;
			Path = path;
		}

		public PageReference PageLink
		{
			get { return m_link; }
		}

		/// <summary>
		/// The link that names the page by its id; the URL rewriter turns it into the page's path.
		/// </summary>
		public string StaticLinkURL
		{
			get { return Path + "?id=" + m_link.ID; }
		}
	}
}

namespace EPiServer
{
	public class DataFactory
	{
		private static DataFactory s_instance = new DataFactory();

		public static DataFactory Instance
		{
			get { return s_instance; }
		}

		public PageData GetPage(PageReference pageLink)
		{
			foreach (PageData page in GetPages())
			{
				if (page.PageLink.ID == pageLink.ID)
					return page;
			}
			throw new ArgumentException("There is no page with the id " + pageLink.ID + ".");
		}

		/// <summary>
		/// Reads the pages of the data file, in the order it lists them.
		/// </summary>
		internal ArrayList GetPages()
		{
			ArrayList pages = new ArrayList();
			foreach (string line in File.ReadAllLines(HostingEnvironment.MapPath("~/cms/pages.txt")))
			{
				string[] fields = line.Split('\t');
				if (line.StartsWith("#") || fields.Length < 4)
					continue;
				pages.Add(new PageData(Convert.ToInt32(fields[0]), Convert.ToInt32(fields[1]), fields[2], fields[3]));
			}
			return pages;
		}
	}
}
