/*
 * Tests for archived messages. Each test imports a fresh list from ImportTests.Text through
 * Host.Import and adds messages to it with Add. It then reads them back through SyteRelHandler,
 * either by ID, by GUID or through its search, tracking and address queries. DateTime.MinValue is
 * the value for a message with no scheduled date, and for a search it means no date bound.
 */
using System;
using System.Linq;
using StarSuite.Core;
using SyteRel.Core;
using SyteRel.Core.Data;
using Xunit;

namespace SyteRel.Tests
{
	public class MessageTests
	{
		/// <summary>
		/// Every message gets the same text body, the same HTML body with one link, and the same
		/// sender. Only the subject, the list, the schedule date and the preview flag given to
		/// AddMessage vary.
		/// </summary>
		internal static Message Add(RecipientContainer list, string subject, DateTime scheduled, bool preview = false)
		{
			return SyteRelFactory.AddMessage(new Message(subject, "text", "<a href=\"http://x/\">x</a>", list, "me@example.com", "Me", scheduled), preview);
		}

		[Fact]
		public void AddedMessageReadsBack()
		{
			RecipientContainer list = Host.Import(Host.Unique("messages"), ImportTests.Text);
			Message unscheduled = Add(list, "plain", DateTime.MinValue);
			Message scheduled = Add(list, "later", new DateTime(2030, 5, 6, 7, 8, 0));

			// An unscheduled message reads back with ScheduledSendDate still at DateTime.MinValue.
			Assert.Equal(DateTime.MinValue, SyteRelHandler.GetMessage(unscheduled.ID).ScheduledSendDate);
			Message read = SyteRelHandler.GetMessageByGuid(scheduled.Guid);
			// NumOfRecipients reads back as 2, the number of recipients in the imported text.
			Assert.Equal(new object[] { scheduled.ID, "later", "text", 2, "Me", new DateTime(2030, 5, 6, 7, 8, 0), list.ID },
				new object[] { read.ID, read.Subject, read.BodyText, read.NumOfRecipients, read.FromName, read.ScheduledSendDate, read.RecipientContainer.ID });
		}

		[Fact]
		public void SearchFiltersAndLeavesOutPreviewsAndArchived()
		{
			Site site = SiteHandler.AddSite(Host.Unique("search site"));
			RecipientContainer list = Host.Import(Host.Unique("search"), ImportTests.Text, site);
			string subject = Host.Unique("news");
			Message sent = Add(list, subject, DateTime.MinValue);
			Message scheduled = Add(list, subject + " later", new DateTime(2031, 1, 1));
			// The preview and the archived message use the same subject as the sent one, so the
			// first search shows that both are left out.
			Add(list, subject, DateTime.MinValue, true);
			SyteRelHandler.ArchiveMessage(Add(list, subject, DateTime.MinValue));

			Func<RecipientContainer, string, DateTime, DateTime, int[]> search = (c, s, from, to) =>
				SyteRelHandler.SearchMessages(site, Host.Standard, c, s, from, to).Cast<Message>().Select(m => m.ID).OrderBy(i => i).ToArray();
			// With both dates at DateTime.MinValue there is no date bound, so the list and the
			// subject match the sent and the scheduled message.
			Assert.Equal(new[] { sent.ID, scheduled.ID }, search(list, subject, DateTime.MinValue, DateTime.MinValue));
			// A null container widens the search to the site; only the scheduled message has
			// "later" in its subject.
			Assert.Equal(new[] { scheduled.ID }, search(null, "later", DateTime.MinValue, DateTime.MinValue));
			// A lower bound of 2030-12-31 keeps the message scheduled for 2031 and drops the
			// unscheduled one.
			Assert.Equal(new[] { scheduled.ID }, search(list, subject, new DateTime(2030, 12, 31), DateTime.MinValue));
			// An upper bound of 2030-12-31 keeps only the unscheduled message.
			Assert.Equal(new[] { sent.ID }, search(list, subject, DateTime.MinValue, new DateTime(2030, 12, 31)));
			// With no site and no source the search finds nothing, even for a subject that exists.
			Assert.Empty(SyteRelHandler.SearchMessages(null, null, null, subject, DateTime.MinValue, DateTime.MinValue));
		}

		[Fact]
		public void OpensClicksAndBouncesAreCounted()
		{
			RecipientContainer list = Host.Import(Host.Unique("tracking"), ImportTests.Text);
			Message message = Add(list, "tracked", DateTime.MinValue);
			SyteRelHandler.AddOpenedMessage(message, "anna@example.com");
			SyteRelHandler.AddOpenedMessage(message, "anna@example.com");
			SyteRelHandler.AddOpenedMessage(message, "bo@example.com");
			SyteRelHandler.AddBounce(message, "bo@example.com");
			SyteRelHandler.AddBounce(message, "bo@example.com");
			SyteRelHandler.AddMessageLinkClick(message, "anna@example.com", "http://x/");
			SyteRelHandler.AddMessageLinkClick(message, "bo@example.com", "http://x/");
			SyteRelHandler.AddMessageLinkClick(message, "bo@example.com", "http://y/");

			Message read = SyteRelHandler.GetMessage(message.ID);
			// Totals and unique counts are kept apart. Three opens come from two addresses, so the
			// counts are 3 and 2. Two bounces come from one address, so the counts are 2 and 1.
			// The three clicks all count.
			Assert.Equal(new[] { 3, 2, 2, 1, 3 }, new[] { read.NumOfOpened, read.NumOfUniqueOpened, read.NumBounced, read.NumUniqueBounced, read.NumOfClicks });
			Assert.Equal(new[] { "http://x/=2", "http://y/=1" }, read.Links.Cast<MessageLink>().Select(l => l.Url + "=" + l.NumOfClicks));
			// Each opening address is listed once, even though anna opened the message twice.
			Assert.Equal(new[] { "anna@example.com", "bo@example.com" }, SyteRelHandler.GetMessageOpenedAddresses(read).Cast<string>());
			Assert.Equal(new[] { "bo@example.com" }, SyteRelHandler.GetMessageBouncedAddresses(read).Cast<string>());
			Assert.Contains(SyteRelHandler.GetMessageClickedAddresses(read).Cast<MessageLinkClick>(), c => c.Email == "bo@example.com" && c.Url == "http://y/");

			var perDay = SyteRelHandler.GetMessageOpenedPerDay(read);
			// The list is indexed by day of the year, with one entry more than today's index. On
			// day 45 it holds 46 entries, and entry 45 holds all three opens made in this test.
			Assert.Equal(DateTime.Now.DayOfYear + 1, perDay.Count);
			Assert.Equal(3, perDay[DateTime.Now.DayOfYear]);
		}
	}
}
