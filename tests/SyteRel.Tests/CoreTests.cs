using System;
using System.IO;
using System.Linq;
using System.Threading;
using StarSuite.Core;
using StarSuite.Core.Licensing;
using SyteRel.Core;
using SyteRel.Core.Data;
using Xunit;

namespace SyteRel.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void StartReadsSettingsAndFindsStandardSource()
		{
			Host.Start();
			Assert.Equal("broker@localhost", SyteRelModule.Settings.BrokerAddress);
			Assert.Equal("utf-8", SyteRelModule.Settings.Encoding.WebName);
			Assert.Null(SyteRelModule.Settings.CryptoService);
			IRecipientSource standard = SyteRelModule.GetRecipientSource("Standard");
			// The Standard source is expected under its name and under this fixed id alike, while
			// a fresh Guid matches no source and gives null.
			Assert.Same(standard, SyteRelModule.GetRecipientSource(new Guid("AA944C1E-E10F-4005-916E-5DE17D764F5D")));
			Assert.Null(SyteRelModule.GetRecipientSource(Guid.NewGuid()));
		}
	}

	public class ImportTests
	{
		/// <summary>
		/// The header names three columns, and one line with no separators sits between the two
		/// recipient lines. TextFileBecomesList expects two recipients, so that line must be
		/// skipped.
		/// </summary>
		public const string Text = "email;First name;Last name\nanna@example.com;Anna;Andersson\nnot a recipient line\nbo@example.com;Bo;Berg\n";

		[Fact]
		public void TextFileBecomesList()
		{
			string name = Host.Unique("text");
			RecipientContainer list = Host.Import(name, Text);
			Assert.Equal(2, Host.Standard.GetRecipientContainer(list.ID).NumOfRecipients);
			Recipient anna = list.GetRecipients().Cast<Recipient>().First(r => r.Email == "anna@example.com");
			// The attributes are expected in header order, with the email column left out: Anna
			// gets "First name" and "Last name" only.
			Assert.Equal(new[] { "First name=Anna", "Last name=Andersson" },
				anna.Attributes.Cast<SyteRel.Core.Attribute>().Select(a => a.Name + "=" + a.Value));
		}

		[Fact]
		public void XmlFileBecomesList()
		{
			// The attribute with id "a" is declared once as City, and the recipient's value refers
			// back to it by that id.
			string xml = "<?xml version=\"1.0\"?>\n<import>\n <attributes>\n  <attribute id=\"a\">City</attribute>\n </attributes>\n"
				+ " <recipient>\n  <email>cai@example.com</email>\n  <attributelist>\n   <attribute id=\"a\">Lund</attribute>\n  </attributelist>\n </recipient>\n</import>";
			RecipientContainer list = Host.Import(Host.Unique("xml"), xml);
			Recipient cai = list.GetRecipients()[0];
			Assert.Equal("cai@example.com", cai.Email);
			Assert.Equal("Lund", cai.Attributes.Cast<SyteRel.Core.Attribute>().Single().Value);

			// "\n *" removes each line break and the spaces after it, turning "<import>\n
			// <attributes>" into "<import><attributes>". The same value must therefore come
			// through without whitespace between elements.
			list = Host.Import(Host.Unique("xml"), System.Text.RegularExpressions.Regex.Replace(xml, "\n *", ""));
			Assert.Equal("Lund", list.GetRecipients()[0].Attributes.Cast<SyteRel.Core.Attribute>().Single().Value);
		}

		[Fact]
		public void ImportsAtOnceKeepTheirOwnFiles()
		{
			RecipientContainer[] lists = new RecipientContainer[2];
			Thread[] threads = Enumerable.Range(0, 2).Select(i => new Thread(() => lists[i] = Host.Import(Host.Unique("at once"),
				"email;N\n" + String.Concat(Enumerable.Range(0, 100).Select(n => "r" + n.ToString("000") + "@" + i + ".example.com;" + n + "\n"))))).ToArray();
			Array.ForEach(threads, t => t.Start());
			Array.ForEach(threads, t => t.Join());
			// Each list must hold exactly its own thread's addresses, in file order, with none
			// from the other thread.
			for (int i = 0; i < 2; i++)
				Assert.Equal(Enumerable.Range(0, 100).Select(n => "r" + n.ToString("000") + "@" + i + ".example.com"), lists[i].GetRecipients().Cast<Recipient>().Select(r => r.Email));
		}

		[Fact]
		public void MismatchedRecipientsThrowAndLeaveNoList()
		{
			string text = Host.Unique("bad text");
			Assert.Throws<InvalidFileFormatException>(() => Host.Import(text, "email;Name\na@example.com;A\nb@example.com;B;extra\n"));
			Assert.Null(Host.Standard.GetRecipientContainer(text));

			string xml = Host.Unique("bad xml");
			// City is declared but the recipient has no attributelist, which is expected to count
			// as a mismatch too.
			Assert.Throws<InvalidFileFormatException>(() => Host.Import(xml, "<?xml version=\"1.0\"?>\n<import>\n <attributes>\n"
				+ "  <attribute id=\"a\">City</attribute>\n </attributes>\n <recipient>\n  <email>c@example.com</email>\n </recipient>\n</import>"));
			Assert.Null(Host.Standard.GetRecipientContainer(xml));
		}

		[Fact]
		public void ImportThroughHandlerIsRefusedByLicenceAndLogged()
		{
			Host.Start();
			Assert.Throws<LicenseException>(() => SyteRelFactory.ImportRecipients("x", new MemoryStream(), Host.Standard, null));
			string name = Host.Unique("licensed");
			// The handler is expected to catch that failure, return null, and append an entry
			// naming the list to StarSuite.log.
			Assert.Null(SyteRelHandler.ImportRecipients(name, new MemoryStream(new byte[] { 65 }), Host.Standard, null));
			Assert.Contains(name, File.ReadAllText(LogHandler.LogFile));
		}
	}

	public class StandardSourceTests
	{
		[Fact]
		public void ListsBySiteIdAndName()
		{
			Site site = SiteHandler.AddSite(Host.Unique("site"));
			string name = Host.Unique("site list");
			RecipientContainer list = Host.Import(name, ImportTests.Text, site);
			RecipientContainer global = Host.Import(Host.Unique("global list"), ImportTests.Text);

			Assert.Equal(site.ID, list.Site.ID);
			Assert.Null(global.Site);
			Assert.Equal(new[] { list.ID }, Host.Standard.GetRecipientContainers(site).Cast<RecipientContainer>().Select(c => c.ID));
			Assert.Contains(global.ID, Host.Standard.GetRecipientContainers().Cast<RecipientContainer>().Select(c => c.ID));
			Assert.DoesNotContain(list.ID, Host.Standard.GetRecipientContainers(null).Cast<RecipientContainer>().Select(c => c.ID));
			Assert.Equal(list.ID, Host.Standard.GetRecipientContainer(name).ID);
			Assert.Equal(name, Host.Standard.GetRecipientContainer(list.ID).Name);

			Host.Standard.RemoveRecipientContainer(list.ID);
			Assert.Null(Host.Standard.GetRecipientContainer(list.ID));
		}

		[Fact]
		public void RecipientIsFoundAndUnsubscribed()
		{
			RecipientContainer list = Host.Import(Host.Unique("unsubscribe"), ImportTests.Text);
			Recipient bo = list.GetRecipients().Cast<Recipient>().First(r => r.Email == "bo@example.com");

			Recipient found = Host.Standard.GetRecipient(bo.ID);
			Assert.Equal(list.ID, found.ContainerId);
			Assert.Equal("Berg", found.Attributes.Cast<SyteRel.Core.Attribute>().Last().Value);
			// Each change is checked by reading the recipient again through GetRecipient, not
			// through the object passed in.
			Host.Standard.UnsubcribeRecipient(found, true);
			Assert.True(Host.Standard.GetRecipient(bo.ID).IsUnsubscribed);
			Host.Standard.UnsubcribeRecipient(found, false);
			Assert.False(Host.Standard.GetRecipient(bo.ID).IsUnsubscribed);
		}
	}
}
