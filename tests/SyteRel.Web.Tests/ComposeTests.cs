/*
 * Drives the ComposeMailControl page over HTTP. Web.Html loads a page, and Web.Post posts a page
 * back with "name=value" field changes. Web.Mails lists the mail files the broker has received.
 * Advanced fills in the list and subject and moves to the advanced tab. Send posts the page and
 * decodes the single new mail's base64 body into the order XML. The tests cover the editor body,
 * HTML fetched from a URL, the URL validator, previews, scheduling, switching source and site, and
 * how rights affect sending.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using StarSuite.Core;
using SyteRel.Core;
using Xunit;

namespace SyteRel.Web.Tests
{
	public class ComposeTests
	{
		private static readonly string Url = Web.Control("ComposeMailControl");

		/// <summary>
		/// Fills in the settings and goes on to the advanced settings tab, as the Next links do.
		/// </summary>
		internal static string Advanced(RecipientContainer list, string subject, params string[] changes)
		{
			// The page is loaded fresh and posted once with the tab-strip state, the list, the
			// subject and the caller's extra fields appended.
			return Web.Html(Web.Post(Url, Web.Html(Url), new[] { "tabStripTabs=3|1111", "dropDownListRecipients=" + list.ID, "textBoxSubject=" + subject }.Concat(changes).ToArray()));
		}

		/// <summary>
		/// Posts the page and returns the answer and the order mail the broker got from it, or
		/// null.
		/// </summary>
		internal static string Send(string html, out XmlDocument order, params string[] changes)
		{
			string[] before = Web.Mails();
			html = Web.Html(Web.Post(Url, html, changes));
			// New mails are the files that were not in the list before the post. At most one may
			// appear, and none means nothing was sent, leaving order null.
			string[] mails = Web.Mails().Except(before).ToArray();
			Assert.True(mails.Length <= 1);
			order = null;
			if (mails.Length == 1)
			{
				string mail = File.ReadAllText(mails[0]);
				order = new XmlDocument();
				// As in the core send tests, the ordermail XML is the base64 UTF-8 body after the
				// blank line that ends the headers.
				order.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n") + 4))));
			}
			return html;
		}

		internal static string Text(XmlDocument order, string name)
		{
			// Returns null when the document has no element with that name.
			return order.SelectSingleNode("//" + name)?.InnerText;
		}

		private static string[] Recipients(XmlDocument order)
		{
			return order.SelectNodes("//recipient/@email").Cast<XmlNode>().Select(n => n.Value).ToArray();
		}

		[Fact]
		public void ComposeWithEditorSendsToList()
		{
			RecipientContainer list = Web.List(Web.Unique("compose"), null, "a@example.com", "b@example.com");
			string subject = Web.Unique("compose");
			// On a fresh page, before any list or subject is chosen, the Send button is rendered
			// disabled.
			Assert.Matches("buttonSend\"[^>]* disabled=\"disabled\"", Web.Html(Url));
			string html = Advanced(list, subject, "radEditorHTML=<p>Hi <b>all</b></p>", "textBoxTextBody=Hi all");
			XmlDocument order;
			Assert.Contains("The message was sent to 2 recipients.", Send(html, out order, "buttonSend=Send"));
			Assert.Equal(subject, Text(order, "subject"));
			Assert.Equal("<p>Hi <b>all</b></p>", Text(order, "bodyHtml"));
			Assert.Equal("Hi all", Text(order, "bodyText"));
			Assert.Equal(new[] { "a@example.com", "b@example.com" }, Recipients(order).OrderBy(r => r));
			// After sending, the subject appears as a link on SentMailControl.
			Assert.Contains(">" + subject + "</a>", Web.Html(Web.Control("SentMailControl")));
		}

		[Fact]
		public void HtmlFromUrlIsMadeAbsoluteAndScriptsStrippedWhenChecked()
		{
			string folder = Path.Combine(Web.Root, "site", "syterel-test");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "page.html"), "<html><head><link rel=\"stylesheet\" href=\"s.css\"><script src=\"s.js\"></script></head>"
				+ "<body onload=\"go()\"><a href=\"a.html\" onclick=\"x()\">A</a><img src=\"/img/b.gif\"><img src=\"//cdn.example/c.gif\"><iframe src=\"f.html\"></iframe>"
				+ "<object data=\"o.swf\"></object><embed src=\"e.swf\"><applet code=\"A.class\"></applet><form action=\"p\"><input name=\"q\"></form></body></html>");
			RecipientContainer list = Web.List(Web.Unique("url"), null, "a@example.com");
			string html = Advanced(list, Web.Unique("url"), "tabStripHtmlBody=1|11", "textBoxHtmlUrl=http://localhost/syterel-test/page.html");
			XmlDocument order;
			Send(html, out order, "buttonSend=Send");
			string body = Text(order, "bodyHtml");
			foreach (string url in new[] { "href=\"http://localhost/syterel-test/s.css\"", "href=\"http://localhost/syterel-test/a.html\"",
				"src=\"http://localhost/img/b.gif\"", "src=\"http://cdn.example/c.gif\"", "src=\"http://localhost/syterel-test/f.html\"" })
				Assert.Contains(url, body);
			Assert.DoesNotMatch("<script|onload|onclick|<object|<embed|<applet|<form", body);

			// With the checkbox cleared nothing is removed, yet the script's src is still made
			// absolute.
			Send(html, out order, "buttonSend=Send", "checkBoxRemoveScriptTags=" + Web.Unchecked);
			body = Text(order, "bodyHtml");
			foreach (string kept in new[] { "<script src=\"http://localhost/syterel-test/s.js\"", "onload=", "onclick=", "<object", "<embed", "<applet", "<form action" })
				Assert.Contains(kept, body);
		}

		[Fact]
		public void UnreadableUrlMarksValidatorAndSendsNothing()
		{
			string html = Advanced(Web.List(Web.Unique("bad url"), null, "a@example.com"), Web.Unique("bad url"),
				"tabStripTextBody=1|11", "textBoxTextUrl=http://localhost/syterel-test/missing.txt");
			XmlDocument order;
			html = Send(html, out order, "buttonSend=Send");
			Assert.Null(order);
			// An unreadable text URL shows the validator in red with its message, and no mail is
			// produced.
			Assert.Matches("validatorTextUrl\"[^>]*style=\"color:Red;\">\\* The text could not be read.", html);
			Assert.DoesNotContain("The message was sent", html);
		}

		[Fact]
		public void PreviewGoesToOneAddressOnly()
		{
			string html = Advanced(Web.List(Web.Unique("preview"), null, "a@example.com", "b@example.com"), Web.Unique("preview"), "radEditorHTML=<p>Hi</p>");
			XmlDocument order;
			// The preview address travels in the hidden field, and the order mail lists only that
			// address.
			Assert.Contains("A preview was sent to p@example.com.", Send(html, out order, "buttonSendPreview=Send preview", "hiddenPreviewAddress=p@example.com"));
			Assert.Equal(new[] { "p@example.com" }, Recipients(order));
		}

		[Fact]
		public void ScheduledDateAndTimeReachOrderMailAndArchive()
		{
			string html = Advanced(Web.List(Web.Unique("scheduled"), null, "a@example.com"), Web.Unique("scheduled"), "radEditorHTML=<p>Hi</p>");
			// Ticking the schedule box needs a postback with __EVENTTARGET before the calendar can
			// be used.
			html = Web.Html(Web.Post(Url, html, "checkBoxSchedule=on", "__EVENTTARGET=checkBoxSchedule"));
			string day = Regex.Matches(html, "calendarScheduleDate(?:'|&#39;),(?:'|&#39;)(\\d+)").Cast<Match>().Last().Groups[1].Value;
			html = Web.Html(Web.Post(Url, html, "__EVENTTARGET=calendarScheduleDate", "__EVENTARGUMENT=" + day));
			XmlDocument order;
			Send(html, out order, "buttonSend=Send", "dropDownListScheduleHour=07", "dropDownListScheduleMinute=30");
			DateTime scheduled = new DateTime(2000, 1, 1).AddDays(int.Parse(day)).AddHours(7).AddMinutes(30);
			// The chosen day with hour 07 and minute 30 reaches both the order mail and the
			// archived message.
			Assert.Equal(scheduled.ToString("yyyy-MM-ddTHH:mm:ss"), Text(order, "scheduledSendDate"));
			Assert.Equal(scheduled, SyteRelHandler.GetMessage(int.Parse(order.SelectSingleNode("//message/@id").Value)).ScheduledSendDate);
		}

		[Fact]
		public void SourceAndSiteChoiceRelistAndRightsGateSending()
		{
			Site site = SiteHandler.AddSite(Web.Unique("compose site"));
			string global = Web.Unique("global"), local = Web.Unique("local");
			Web.List(global, null, "a@example.com");
			Web.List(local, site, "b@example.com");
			string html = Web.Html(Url);
			Assert.Contains(">" + global + "<", html);
			// Choosing a site relists only that site's lists, so the global list disappears.
			html = Web.Html(Web.Post(Url, html, "dropDownListSite=" + site.ID, "__EVENTTARGET=dropDownListSite"));
			Assert.Contains(">" + local + "<", html);
			Assert.DoesNotContain(">" + global + "<", html);
			// The value of the StarCommunity option is read from the sources dropdown. Choosing it
			// with site -1 shows that source's "All users" list in place of the Standard lists.
			string other = Regex.Match(html, "value=\"([^\"]*)\">StarCommunity<").Groups[1].Value;
			html = Web.Html(Web.Post(Url, html, "dropDownListSources=" + other, "dropDownListSite=-1", "__EVENTTARGET=dropDownListSources"));
			Assert.Contains(">All users<", html);
			Assert.DoesNotContain(">" + global + "<", html);
			try
			{
				// With only Read rights both send buttons are disabled; with no rights the page
				// answers 403. The finally block restores full rights for later tests.
				Web.SetRights("Read");
				html = Advanced(Web.List(Web.Unique("read only"), null, "a@example.com"), Web.Unique("read only"));
				Assert.Matches("buttonSend\"[^>]* disabled=\"disabled\"", html);
				Assert.Matches("buttonSendPreview\"[^>]* disabled=\"disabled\"", html);
				Web.SetRights("");
				Assert.Equal(System.Net.HttpStatusCode.Forbidden, Web.Get(Url).StatusCode);
			}
			finally
			{
				Web.SetRights("Read,Administrate");
			}
		}

		[Fact]
		public void ComposeToStarCommunityListSendsItsSubscribedUsers()
		{
			Assert.NotNull(Web.Standard);
			Site site = SiteHandler.AddSite(Web.Unique("community site"));
			// Three users are added to the new site, and only the first two are subscribed.
			string[] emails = new[] { true, true, false }.Select(subscribed =>
			{
				StarCommunity.Core.Modules.Security.User user = (StarCommunity.Core.Modules.Security.User)StarCommunity.Core.StarCommunitySystem.CurrentContext.DefaultSecurity.NewUser;
				user.GivenName = "Ann";
				user.EMail = Web.Unique("ann").Replace(' ', '.') + "@example.com";
				user.SetAttributeValue<bool>("SyteRelUserSubscribed", site, subscribed);
				StarCommunity.Core.StarCommunitySystem.CurrentContext.DefaultSecurity.UpdateUser(user);
				return user.EMail;
			}).ToArray();
			RecipientContainer list = SyteRelModule.GetRecipientSource("StarCommunity").GetRecipientContainers(site)[0];

			string html = Web.Html(Url);
			// The source, the site and then the recipients and subject are posted in turn, and
			// each postback relists the next dropdown.
			html = Web.Html(Web.Post(Url, html, "dropDownListSources=" + list.Source.ID, "__EVENTTARGET=dropDownListSources"));
			html = Web.Html(Web.Post(Url, html, "dropDownListSite=" + site.ID, "__EVENTTARGET=dropDownListSite"));
			Assert.Contains(">All users on " + site.Name + "<", html);
			html = Web.Html(Web.Post(Url, html, "tabStripTabs=3|1111", "dropDownListRecipients=" + list.ID, "textBoxSubject=" + Web.Unique("community"), "radEditorHTML=<p>Hi</p>"));
			XmlDocument order;
			Assert.Contains("The message was sent to 2 recipients.", Send(html, out order, "buttonSend=Send"));
			// Only the two subscribed users receive the message.
			Assert.Equal(emails.Take(2).OrderBy(e => e), Recipients(order).OrderBy(e => e));
		}
	}
}
