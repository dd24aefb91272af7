// Stand-in of the CMS's web classes: base classes of controls and pages, its settings, URL helpers
// and the URL rewriter that turns a page's static link into its path on the site.
using System;
using System.Text;
using System.Web;
using EPiServer.Core;

namespace EPiServer
{
	public class UserControlBase : System.Web.UI.UserControl
	{
	}

	public class SystemPage : System.Web.UI.Page
	{
	}

	public class UrlBuilder
	{
		private UriBuilder m_uri;

		public UrlBuilder(string url)
		{
			m_uri = new UriBuilder(url);
		}

		public string Path
		{
			get { return m_uri.Path; }
			set { m_uri.Path = value; }
		}

		public string Query
		{
			get { return m_uri.Query; }
			set { m_uri.Query = value; }
		}

		public override string ToString()
		{
			return m_uri.Uri.AbsoluteUri;
		}
	}

	public static class UriSupport
	{
		/// <summary>
		/// Joins a URL and a path with one slash between them.
		/// </summary>
		public static string Combine(string url, string path)
		{
			return url.TrimEnd('/') + "/" + path.TrimStart('/');
		}
	}

	public class UrlRewriteProvider
	{
		/// <summary>
		/// Rewrites the static link of a page into the page's path on the site.
		/// </summary>
		public bool ConvertToExternal(UrlBuilder url, PageReference pageLink, Encoding encoding)
		{
			PageData page = DataFactory.Instance.GetPage(pageLink);
			url.Path = page.Path;
			url.Query = "";
			return true;
		}
	}

	public static class Global
	{
		private static UrlRewriteProvider s_provider = new UrlRewriteProvider();

		public static UrlRewriteProvider UrlRewriteProvider
		{
			get { return s_provider; }
		}
	}
}

namespace EPiServer.Configuration
{
	public class Settings
	{
		private static Settings s_instance = new Settings();

		public static Settings Instance
		{
			get { return s_instance; }
		}

		/// <summary>
		/// The folder the CMS's utility scripts are served from.
		/// </summary>
		public string UtilUrl
		{
			get { return VirtualPathUtility.ToAbsolute("~/cms/util/"); }
		}

		/// <summary>
		/// The folder the CMS's editor scripts are served from.
		/// </summary>
		public string UIUrl
		{
			get { return VirtualPathUtility.ToAbsolute("~/cms/ui/"); }
		}
	}
}
