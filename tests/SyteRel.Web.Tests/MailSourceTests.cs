using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace SyteRel.Web.Tests
{
	/// <summary>
	/// The mail sources of ~/torletia/syterel/mailsources/, as HTML body tabs of the compose page,
	/// reading the CMS stand-in's pages from this site.
	/// </summary>
	public class MailSourceTests
	{
		private static readonly string[] Labels = { "CMS page id:", "CMS 4.61 page:", "Document path on this server:" };

		/// <summary>
		/// Sends with the HTML body from the source with that label, its field set to the value;
		/// returns the answer, and the order mail's HTML body or null when nothing was sent.
		/// </summary>
		private static string Compose(string label, string field, string value, out string body)
		{
			string html = ComposeTests.Advanced(Web.List(Web.Unique("source"), null, "a@example.com"), Web.Unique("source"), "textBoxTextBody=Hi");
			string tabs = html.Substring(0, html.IndexOf("tabStripTextBody"));
			int tab = 2 + Labels.Count(l => tabs.IndexOf(l) < tabs.IndexOf(label));
			string name = Regex.Match(tabs.Substring(tabs.IndexOf(label)), "name=\"([^\"]*\\$" + field + ")\"").Groups[1].Value;
			XmlDocument order;
			html = ComposeTests.Send(html, out order, "tabStripHtmlBody=" + tab + "|11111", name + "=" + value, "buttonSend=Send");
			body = order == null ? null : ComposeTests.Text(order, "bodyHtml");
			return html;
		}

		[Fact]
		public void CmsPageByIdIsSentWithAbsoluteLinksAndUnknownIdMarksValidator()
		{
			string body;
			Compose(Labels[0], "hiddenPageUrl", "1", out body);
			Assert.Contains("<h1>Start</h1>", body);
			Assert.Contains("<a href=\"http://localhost/cms/news.html\">news</a>", body);
			Assert.Contains("<a href=\"http://localhost/cms/start.html\">home</a>", body);
			Assert.Contains("<img src=\"http://cdn.example/start.gif\">", body);

			Assert.Contains("color:Red;\">There is no CMS page with this id", Compose(Labels[0], "hiddenPageUrl", "999", out body));
			Assert.Null(body);
		}

		[Fact]
		public void PagePickedInBrowserIsSentAndOtherHostRefused()
		{
			string tree = Web.Html("torletia/syterel/mailsources/BrowseEPiServerTree.aspx");
			string body;
			Compose(Labels[1], "hiddenPageUrl", Regex.Match(tree, "<a href=\"([^\"]*)\">News</a>").Groups[1].Value, out body);
			Assert.Contains("<h1>News</h1>", body);
			Assert.Contains("<a href=\"http://localhost/cms/start.html\">", body);
			Assert.Contains("<img src=\"http://cdn.example/news.gif\">", body);

			Assert.Contains("color:Red;\">The page must be on this server", Compose(Labels[1], "hiddenPageUrl", "@example.com/news.html", out body));
			Assert.Null(body);

			// nor on another port of this server
			HttpListener other = new HttpListener();
			other.Prefixes.Add("http://localhost:8123/");
			other.Start();
			other.BeginGetContext(r => other.EndGetContext(r).Response.Close(new byte[] { 65 }, false), null);
			try
			{
				Assert.Contains("color:Red;\">The page must be on this server", Compose(Labels[1], "hiddenPageUrl", ":8123/news.html", out body));
				Assert.Null(body);
			}
			finally
			{
				other.Close();
			}
		}

		[Fact]
		public void DocumentOnThisServerIsSentAndOtherHostRefused()
		{
			string body;
			// more times than the connections a client keeps to one server: each fetch frees its own
			for (int i = 0; i < 3; i++)
			{
				Compose(Labels[2], "hiddenDocumentUrl", "/cms/news.html", out body);
				Assert.Contains("<h1>News</h1>", body);
				Assert.Contains("<a href=\"http://localhost/cms/start.html\">", body);
				Assert.Contains("<img src=\"http://cdn.example/news.gif\">", body);
			}

			Assert.Contains("color:Red;\">The document must be on this server", Compose(Labels[2], "hiddenDocumentUrl", "@example.com/news.html", out body));
			Assert.Null(body);
		}

		[Fact]
		public void MetaCharsetOtherThanHeaderDecodesPageAndIsRemoved()
		{
			string body;
			Compose(Labels[0], "hiddenPageUrl", "3", out body);
			Assert.Contains("<h1>Café</h1>", body);
			Assert.DoesNotContain("<meta", body);
		}
	}
}
