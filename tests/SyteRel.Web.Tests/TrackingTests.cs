/*
 * Checks tracking of sent messages: GoMail.aspx records opens and clicks and then redirects, the
 * SyteRel.asmx bounce methods accept posts only from the configured broker address, and the
 * message popup and link statistics pages report and export these records. Each test sends a fresh
 * message to a fresh list and reads the counts back through SyteRelHandler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using SyteRel.Core;
using Xunit;

namespace SyteRel.Web.Tests
{
	public class TrackingTests
	{
		private static Message Sent(string html, params string[] recipients)
		{
			// A unique subject lets Web.Sent find exactly one message by it.
			return Web.Sent(Web.Unique("tracked"), Web.List(Web.Unique("tracked"), null, recipients), html);
		}

		private static void Redirects(string query, string url)
		{
			// The client does not follow redirects, so the 302 and its Location header can be
			// checked; Location must equal the escaped url unchanged.
			HttpResponseMessage response = Web.Get("GoMail.aspx?" + query + "&url=" + Uri.EscapeDataString(url));
			Assert.Equal(HttpStatusCode.Found, response.StatusCode);
			Assert.Equal(url, response.Headers.Location.ToString());
		}

		[Fact]
		public void GoMailRecordsOpenAndClickThenRedirects()
		{
			Message message = Sent("<a href=\"http://example.org/a\">A</a>", "o@example.com");
			// op=true records an open and goes to an address on this site; op=false records a
			// click on a link in the message's HTML.
			Redirects("mid=" + message.ID + "&id=o@example.com&op=true", "http://localhost/logo.gif");
			Redirects("mid=" + message.ID + "&id=o@example.com&op=false", "http://example.org/a");
			message = SyteRelHandler.GetMessage(message.ID);
			Assert.Equal(1, message.NumOfUniqueOpened);
			Assert.Equal(new[] { "o@example.com\thttp://example.org/a" },
				SyteRelHandler.GetMessageClickedAddresses(message).Cast<MessageLinkClick>().Select(c => c.Email + "\t" + c.Url));

			// An unknown message id still redirects but logs an error.
			Assert.Contains("Error:", Web.Logged(() => Redirects("mid=999999999&id=o@example.com&op=true", "http://localhost/b")));
			// an address that is neither on this site nor in the message is not followed
			Assert.Equal(HttpStatusCode.OK, Web.Get("GoMail.aspx?mid=" + message.ID + "&id=o@example.com&op=true&url=http%3A%2F%2Fexample.net%2F").StatusCode);
		}

		[Fact]
		public void WebServiceRecordsBouncesFromBrokerAddressOnly()
		{
			Message message = Sent("<p>Hi</p>", "x@example.com");
			// The same message is addressed by its numeric id and by its Guid.
			string id = "messageId=" + message.ID, guid = "messageId=" + message.Guid;
			Web.PostFrom("127.0.0.1", "SyteRel.asmx/AddBounce", id + "&email=a@example.com");
			Web.PostFrom("127.0.0.1", "SyteRel.asmx/AddBounces", id + "&emails=b@example.com&emails=c@example.com");
			Web.PostFrom("127.0.0.1", "SyteRel.asmx/AddBounceByGuid", guid + "&email=d@example.com");
			Web.PostFrom("127.0.0.1", "SyteRel.asmx/AddBouncesByGuid", guid + "&emails=e@example.com&emails=f@example.com");
			Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, SyteRelHandler.GetMessageBouncedAddresses(message).Cast<string>().Select(a => a.Substring(0, 1)).OrderBy(a => a));

			Assert.Contains("Broker IP setting in configuration (127.0.0.1) and Remote IP (127.0.0.2) do not match!",
				Web.Logged(() => Web.PostFrom("127.0.0.2", "SyteRel.asmx/AddBounce", id + "&email=g@example.com")));
			Assert.Equal(6, SyteRelHandler.GetMessage(message.ID).NumBounced);

			Assert.Contains("could not find message with ID 999999999",
				Web.Logged(() => Web.PostFrom("127.0.0.1", "SyteRel.asmx/AddBounces", "messageId=999999999&emails=a@example.com")));
		}

		[Fact]
		public void PopupShowsStatisticsAndExportsAddresses()
		{
			// Three recipients: a opens and clicks, b bounces twice, c does nothing.
			Message message = Sent("<a href=\"http://example.org/a\">A</a>", "a@example.com", "b@example.com", "c@example.com");
			SyteRelHandler.AddOpenedMessage(message, "a@example.com");
			SyteRelHandler.AddBounce(message, "b@example.com");
			SyteRelHandler.AddBounce(message, "b@example.com");
			SyteRelHandler.AddMessageLinkClick(message, "a@example.com", "http://example.org/a");
			string url = Web.Control("SyteRelMessagePopup") + "&mid=" + message.ID;
			string html = Web.Html(url);
			// The popup shows Bounced (1) for b's two bounces and Unknown (1) for c.
			foreach (string text in new[] { ">Delivery<", "<td>Opened (1)</td>", "<td>Bounced (1)</td>", "<td>Unknown (1)</td>", ">Opened per day<" })
				Assert.Contains(text, html);
			Assert.Matches("<td>Day \\d+ \\(1\\)</td>", html);

			// Each export answers one line per address ending in CRLF; the clicked export adds the
			// url after a tab.
			Assert.Equal("a@example.com\r\n", Web.Post(url, html, "buttonExportOpened=x").Content.ReadAsStringAsync().Result);
			Assert.Equal("b@example.com\r\n", Web.Post(url, html, "buttonExportBounced=x").Content.ReadAsStringAsync().Result);
			Assert.Equal("a@example.com\thttp://example.org/a\r\n", Web.Post(url, html, "buttonExportClicked=x").Content.ReadAsStringAsync().Result);
		}

		[Fact]
		public void LinkStatisticsShowsClicksBesideEachLink()
		{
			// The first link has no id and the second has id "b" in single quotes; the page gives
			// the first the id linkStat_Link_0, keeps "b", and lists both in linkIds.
			Message message = Sent("<a href=\"http://example.org/a\">A</a> <a id=\"b\" href='http://example.org/b'>B</a>", "a@example.com");
			SyteRelHandler.AddMessageLinkClick(message, "a@example.com", "http://example.org/a");
			SyteRelHandler.AddMessageLinkClick(message, "b@example.com", "http://example.org/a");
			string html = Web.Html("Torletia/SyteRel/LinkStatistics.aspx?mid=" + message.ID);
			Assert.Contains("<a href=\"http://example.org/a\" id=\"linkStat_Link_0\">A</a>", html);
			Assert.Contains("var linkIds=new Array('linkStat_Link_0','b');", html);
			Assert.Contains("<div id=\"linkStat_Layer_0\"", html);
			// Two clicks on link a from two addresses give layer 0 two clicks and layer 1 none.
			Assert.Matches("linkStat_Layer_0.*?2 clicks.*?linkStat_Layer_1.*?0 clicks", html);
		}

		[Fact]
		public void EditorLocalizationIsJavaScript()
		{
			Assert.Equal("text/javascript", Web.Get("Torletia/SyteRel/RadLocalization.aspx").Content.Headers.ContentType.MediaType);
		}
	}
}
