/*
 * Drives the admin site's pages over HTTP through the Web helper: the menu, the manage recipients
 * page (lists per site, download, removal, an import refused for want of a licence), the rights
 * set in the site's web.config, and the sent mail page's search, date lists and archiving. Each
 * test makes its own lists and messages under unique names, so tests can share one running site.
 * Every postback reuses the HTML of the previous response, so the form's hidden state goes back
 * with it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using StarSuite.Core;
using SyteRel.Core;
using Xunit;

namespace SyteRel.Web.Tests
{
	public class SiteTests
	{
		/// <summary>
		/// Cuts out the start-day select, from its name to its closing tag, so the checks on option
		/// values such as "31" see only those days and not the end-day list or other numbers on the
		/// page.
		/// </summary>
		private static string Days(string html)
		{
			return Regex.Match(html, "dropDownListSentDayStart\".*?</select>", RegexOptions.Singleline).Value;
		}

		[Fact]
		public void AdminPageShowsMenuWithTarget()
		{
			string html = Web.Html("Admin.aspx");
			// Each entry is "control|label": the part before '|' gives the link's address and the
			// part after gives its bold text, and every link must open in the "main" frame.
			foreach (string link in new[] { "ComposeMailControl|Compose message", "SentMailControl|Sent messages", "ManageRecipientsControl|Manage recipients" })
				Assert.Contains("href=\"" + Web.Control(link.Split('|')[0]) + "\" target=\"main\" style=\"font-weight:bold;\">" + link.Split('|')[1] + "<", html);
		}

		[Fact]
		public void ManageRecipientsListsDownloadsAndRemoves()
		{
			// A new site, so that the local list belongs to it while the global list is made with
			// no site.
			Site site = SiteHandler.AddSite(Web.Unique("site"));
			string global = Web.Unique("global"), local = Web.Unique("local");
			Web.List(global, null, "a@example.com;Anna;Berg", "b@example.com;Bo;Ek");
			Web.List(local, site, "c@example.com;Cy;Al");
			string url = Web.Control("ManageRecipientsControl");
			string html = Web.Html(url);
			// The page first shows only lists without a site.
			Assert.Contains(global, html);
			Assert.DoesNotContain(local, html);

			// Naming the dropdown in __EVENTTARGET posts back as its change would, and the page
			// then shows only that site's lists.
			html = Web.Html(Web.Post(url, html, "dropDownListSite=" + site.ID, "__EVENTTARGET=dropDownListSite"));
			Assert.Contains(local, html);
			Assert.DoesNotContain(global, html);

			// Reloaded so the form is the default view again before a row button is pressed.
			html = Web.Html(url);
			// RowButton takes the first Download button after the list's name, which is the button
			// in that list's row.
			HttpResponseMessage download = Web.Post(url, html, Web.RowButton(html, global, "buttonDownload") + "=Download");
			Assert.Contains(global + ".txt", download.Content.Headers.ContentDisposition.ToString());
			// The download is tab-separated, the address then the attributes in order, one line
			// per recipient; line ends are normalised so the check holds for CRLF or LF.
			Assert.Equal("a@example.com\tAnna\tBerg\nb@example.com\tBo\tEk\n", download.Content.ReadAsStringAsync().Result.Replace("\r\n", "\n"));

			Web.Post(url, html, Web.RowButton(html, global, "buttonRemove") + "=Remove");
			// Polls up to 20 times 250 ms, five seconds in all, until the list is gone, before the
			// final check.
			for (int i = 0; i < 20 && Web.Html(url).Contains(global); i++)
				Thread.Sleep(250);
			Assert.DoesNotContain(global, Web.Html(url));
		}

		[Fact]
		public void ImportIsRefusedByLicenceAndOfferedOnlyForSourcesThatImport()
		{
			string name = Web.Unique("import"), url = Web.Control("ManageRecipientsControl");
			string html = Web.Html(url);
			// The page answers that the import started, but the log written meanwhile shows it
			// refused for lack of a licence, and no list of that name is made.
			string log = Web.Logged(() => Assert.Contains("The import has started",
				Web.Html(Web.PostFile(url, html, "fileImport", "email;Name\nd@example.com;Di\n", "textBoxImportName=" + name, "buttonImportRecipients=Import recipients"))));
			Assert.Contains("Could not import recipients to '" + name + "': No valid licence", log);
			Assert.Null(Web.Standard.GetRecipientContainer(name));

			html = Web.Html(url);
			Assert.Contains("panelImport", html);
			// Takes the option value of the source shown as StarCommunity; choosing it hides the
			// import panel.
			string other = Regex.Match(html, "value=\"([^\"]*)\">StarCommunity<").Groups[1].Value;
			Assert.DoesNotContain("panelImport", Web.Html(Web.Post(url, html, "dropDownListSource=" + other, "__EVENTTARGET=dropDownListSource")));
		}

		[Fact]
		public void RightsGateThePages()
		{
			RecipientContainer list = Web.List(Web.Unique("rights"), null, "r@example.com");
			Message message = Web.Sent(Web.Unique("rights"), list);
			// Both pages are fetched with full rights first, so their forms can be posted back
			// once the rights are gone.
			string manage = Web.Html(Web.Control("ManageRecipientsControl")), sent = Web.Html(Web.Control("SentMailControl"));
			try
			{
				// With Read only, the page is still served but the import panel and the Remove
				// buttons come disabled.
				Web.SetRights("Read");
				string html = Web.Html(Web.Control("ManageRecipientsControl"));
				Assert.Contains("panelImport\" class=\"aspNetDisabled", html);
				Assert.Contains("value=\"Remove\" disabled=\"disabled\"", html);

				Web.SetRights("");
				// With no rights, each page, the popup and link statistics included, answers 403.
				foreach (string url in new[] { Web.Control("ManageRecipientsControl"), Web.Control("SentMailControl"),
					Web.Control("SyteRelMessagePopup") + "&mid=" + message.ID, "Torletia/SyteRel/LinkStatistics.aspx?mid=" + message.ID })
					Assert.Equal(HttpStatusCode.Forbidden, Web.Get(url).StatusCode);
				// nor do postbacks of the pages got before
				Assert.Equal(HttpStatusCode.Forbidden, Web.Post(Web.Control("ManageRecipientsControl"), manage, Web.RowButton(manage, list.Name, "buttonDownload") + "=Download").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, Web.Post(Web.Control("SentMailControl"), sent, "buttonSearch=Search").StatusCode);
			}
			finally
			{
				// Full rights again, so the tests after this one get their pages.
				Web.SetRights("Read,Administrate");
			}
		}

		[Fact]
		public void SentMailSearchesAndArchives()
		{
			RecipientContainer list = Web.List(Web.Unique("sent"), null, "s@example.com");
			string subject = Web.Unique("sent");
			Message message = Web.Sent(subject, list);
			// The trailing quote ends the id, so message 12 does not match a link to message 123.
			string url = Web.Control("SentMailControl"), listed = "mid=" + message.ID + "'";
			string html = Web.Html(url);
			Assert.Contains("SyteRelMessagePopup.ascx&amp;" + listed + ">" + subject + "</a>", html);

			// Source and list are chosen in two postbacks, the list from the page the source
			// postback returned.
			html = Web.Html(Web.Post(url, html, "dropDownListRecipientSource=" + list.Source.ID, "__EVENTTARGET=dropDownListRecipientSource"));
			html = Web.Html(Web.Post(url, html, "dropDownListRecipientContainer=" + list.ID, "__EVENTTARGET=dropDownListRecipientContainer"));
			Assert.Contains(listed, html);
			Assert.DoesNotContain("\"31\"", Days(html));
			// February 2001 is not a leap year, so its start-day list ends at 28.
			html = Web.Html(Web.Post(url, html, "dropDownListSentYearStart=2001", "dropDownListSentMonthStart=02", "__EVENTTARGET=dropDownListSentMonthStart"));
			Assert.Contains("\"28\"", Days(html));
			Assert.DoesNotContain("\"29\"", Days(html));

			// from today to the year's end, then in January 2000
			string year = DateTime.Today.Year.ToString();
			// Today to 31 December of this year holds the message just sent; the end month is
			// posted first so the end-day list offers 31.
			html = Web.Html(Web.Post(url, html, "dropDownListSentYearStart=" + year, "dropDownListSentMonthStart=" + DateTime.Today.Month.ToString("00"), "__EVENTTARGET=dropDownListSentMonthStart"));
			html = Web.Html(Web.Post(url, html, "dropDownListSentDayStart=" + DateTime.Today.Day.ToString("00"), "dropDownListSentYearEnd=" + year,
				"dropDownListSentMonthEnd=12", "__EVENTTARGET=dropDownListSentMonthEnd"));
			Assert.Contains(listed, Web.Html(Web.Post(url, html, "dropDownListSentDayEnd=31", "textBoxSubject=" + subject, "buttonSearch=Search")));
			// Adding "x" to the subject filter leaves the message out.
			Assert.DoesNotContain(listed, Web.Html(Web.Post(url, html, "dropDownListSentDayEnd=31", "textBoxSubject=" + subject + "x", "buttonSearch=Search")));
			// A range inside January 2000 leaves it out as well.
			html = Web.Html(Web.Post(url, html, "dropDownListSentYearStart=2000", "dropDownListSentMonthStart=01", "dropDownListSentYearEnd=2000",
				"dropDownListSentMonthEnd=01", "__EVENTTARGET=dropDownListSentMonthEnd"));
			Assert.DoesNotContain(listed, Web.Html(Web.Post(url, html, "dropDownListSentDayStart=01", "dropDownListSentDayEnd=31", "buttonSearch=Search")));

			html = Web.Html(url);
			// Archiving takes the message off the list, and it stays off on a new load.
			Assert.DoesNotContain(listed, Web.Html(Web.Post(url, html, Web.RowButton(html, listed, "buttonRemove") + "=Archive")));
			Assert.DoesNotContain(listed, Web.Html(url));
		}
	}
}
