/*
 * Sends messages through SyteRelHandler to an SMTP receiver from the Broker namespace, which
 * writes each mail it gets as an .eml file in a temporary folder. Tests point the module at the
 * receiver by replacing SyteRelModule's private m_settings through reflection; they add an RSA key
 * row when encryption is wanted and put the earlier settings back in finally blocks. Headers are
 * read with a regex. The base64 body is decoded into the ordermail XML that the assertions
 * inspect. The assembly-wide attribute runs tests one at a time, so the shared settings field and
 * the single mail folder are never used by two tests at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using StarSuite.Core;
using SyteRel.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteRel.Tests
{
	public class SendTests
	{
		/// <summary>
		/// A new GUID in the folder name gives every test run its own empty folder of mails.
		/// </summary>
		private static readonly string m_folder = Path.Combine(Path.GetTempPath(), "syterel-broker-" + Guid.NewGuid().ToString("N"));
		private static readonly Broker.SmtpReceiver m_broker = StartBroker();

		private static Broker.SmtpReceiver StartBroker()
		{
			// The receiver is given port 0, and the port it actually listens on is read back from
			// m_broker.Port.
			Broker.SmtpReceiver broker = new Broker.SmtpReceiver(0, m_folder);
			broker.Start();
			return broker;
		}

		/// <summary>
		/// Sends through SyteRelHandler and returns the one mail the broker received.
		/// </summary>
		private static string SendAndReceive(Message message, string preview = null)
		{
			Host.Start();
			// Settings are rebuilt only when the mail server differs, for example after a test has
			// restored other settings.
			if (SyteRelModule.Settings.MailServer != "localhost:" + m_broker.Port)
				UseSettings("localhost:" + m_broker.Port, null);
			// The number of mails is counted before and after the send, and exactly one new .eml
			// file must appear.
			int before = Directory.GetFiles(m_folder, "*.eml").Length;
			if (preview == null)
				SyteRelHandler.Send(message, false);
			else
				SyteRelHandler.Send(message, preview, true);
			string[] mails = Directory.GetFiles(m_folder, "*.eml").OrderBy(f => f).ToArray();
			Assert.Equal(before + 1, mails.Length);
			return File.ReadAllText(mails.Last());
		}

		private static string Header(string mail, string name)
		{
			// The match is multiline and ignores case, and it returns the text after "Name: " up
			// to the line break. A header that is missing gives an empty string, and the name goes
			// into the pattern unescaped.
			return Regex.Match(mail, "^" + name + ": (.*?)\r\n", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
		}

		private static string Body(string mail)
		{
			// The body starts after the first blank line, which is the CRLF CRLF that ends the
			// headers.
			return mail.Substring(mail.IndexOf("\r\n\r\n") + 4);
		}

		private static XmlDocument OrderMail(string mail)
		{
			XmlDocument doc = new XmlDocument();
			// The body is base64 of UTF-8 XML. The subject carries the checksum of that same XML
			// text, with a "schedule: " prefix removed for scheduled messages.
			doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(Body(mail))));
			Assert.Equal(SyteRelHandler.GetCheckSum(Encoding.UTF8.GetString(Convert.FromBase64String(Body(mail)))).ToString(),
				Header(mail, "Subject").Replace("schedule: ", ""));
			return doc;
		}

		private static void UseSettings(string mailServer, SettingsData.RSAKeyValueRow key)
		{
			SyteRelSettings s = SyteRelModule.Settings;
			// Every current setting is copied, and only the mail server and the RSA key row are
			// replaced.
			typeof(SyteRelModule).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null,
				new SyteRelSettings(s.BrokerAddress, s.DefaultFromAddress, s.DefaultFromName, s.GoMailURL, s.GoMailImageURL,
					s.SyteRelFromAddress, mailServer, s.Encoding.WebName, s.BrokerIP, key));
		}

		private static Message NewMessage(string subject, DateTime scheduled)
		{
			RecipientContainer list = Host.Import(Host.Unique("send"), ImportTests.Text);
			// bo is unsubscribed from the Standard source. Only anna then appears in the order
			// mail, while the archived message still counts 2 recipients.
			Host.Standard.UnsubcribeRecipient(list.GetRecipients().Cast<Recipient>().First(r => r.Email == "bo@example.com"), true);
			return new Message(subject, "Hello text", "<p>Hello</p>", list, "me@example.com", "Me", scheduled);
		}

		[Fact]
		public void SendToListMailsOrderMailToBroker()
		{
			string subject = Host.Unique("send");
			string mail = SendAndReceive(NewMessage(subject, DateTime.MinValue));

			// The pattern pulls the bare address out of a From value such as "Name <addr>".
			Assert.Equal("syterel@localhost", Regex.Match(Header(mail, "From"), @"[^<\s]+@[^>\s]+").Value);
			Assert.Contains("broker@localhost", Header(mail, "To"));
			Assert.Equal("2.0", Header(mail, "SyteRel-OrderMail-Version"));
			XmlDocument order = OrderMail(mail);
			Assert.Equal(subject, order.SelectSingleNode("/ordermail/message/subject").InnerText);
			Assert.Equal("<p>Hello</p>", order.SelectSingleNode("/ordermail/message/bodyHtml").InnerText);
			Assert.Equal(new[] { "anna@example.com" }, order.SelectNodes("//recipient/@email").Cast<XmlNode>().Select(n => n.Value));
			Assert.Equal("Andersson", order.SelectSingleNode("//recipient/attribute[@name='Last name']").InnerText);

			Message archived = SyteRelHandler.GetMessage(int.Parse(order.SelectSingleNode("/ordermail/message/@id").Value));
			Assert.Equal(2, archived.NumOfRecipients);
			// An unscheduled message writes no scheduledSendDate element.
			Assert.Null(order.SelectSingleNode("//scheduledSendDate"));
		}

		[Fact]
		public void PreviewNamesOnlyItsAddressAndIsNotListed()
		{
			string subject = Host.Unique("preview");
			XmlDocument order = OrderMail(SendAndReceive(NewMessage(subject, DateTime.MinValue), "editor@example.com"));
			Assert.Equal(new[] { "editor@example.com" }, order.SelectNodes("//recipient/@email").Cast<XmlNode>().Select(n => n.Value));
			// A preview asks for spam-filter optimisation. The preview is stored, since GetMessage
			// finds it, but the search leaves it out.
			Assert.Equal("true", order.SelectSingleNode("//optimizeForSpamFilter").InnerText);
			Assert.NotNull(SyteRelHandler.GetMessage(int.Parse(order.SelectSingleNode("/ordermail/message/@id").Value)));
			Assert.Empty(SyteRelHandler.SearchMessages(null, null, null, subject, DateTime.MinValue, DateTime.MinValue));
		}

		[Fact]
		public void ScheduledMessageSaysSoInSubjectAndOrderMail()
		{
			string mail = SendAndReceive(NewMessage("scheduled", new DateTime(2031, 2, 3, 4, 5, 0)));
			Assert.StartsWith("schedule: ", Header(mail, "Subject"));
			XmlDocument order = OrderMail(mail);
			// The order mail holds the schedule as local date and time with no zone.
			Assert.Equal("2031-02-03T04:05:00", order.SelectSingleNode("//scheduledSendDate").InnerText);
			Assert.Equal(new DateTime(2031, 2, 3, 4, 5, 0), SyteRelHandler.GetMessage(int.Parse(order.SelectSingleNode("/ordermail/message/@id").Value)).ScheduledSendDate);
		}

		[Fact]
		public void EncryptedOrderMailDecryptsWithBrokerKey()
		{
			Host.Start();
			RSACryptoServiceProvider broker = new RSACryptoServiceProvider(1024);
			// Only the public part is exported. Its modulus and exponent go into an RSAKeyValue
			// row as base64, in that order.
			RSAParameters key = broker.ExportParameters(false);
			SettingsData data = new SettingsData();
			SettingsData.RSAKeyValueRow row = (SettingsData.RSAKeyValueRow)data.Tables["RSAKeyValue"].Rows.Add(Convert.ToBase64String(key.Modulus), Convert.ToBase64String(key.Exponent));
			SyteRelSettings plain = SyteRelModule.Settings;
			try
			{
				UseSettings("localhost:" + m_broker.Port, row);
				string body = Body(SendAndReceive(NewMessage("secret", DateTime.MinValue)));
				Func<string, byte[]> block = name => Convert.FromBase64String(Regex.Match(body,
					"-----BEGIN ORDERMAIL " + name + "-----\r?\n(?:Version:.*\r?\n\r?\n)?(.*?)-----END", RegexOptions.Singleline).Groups[1].Value);
				RijndaelManaged aes = new RijndaelManaged { Padding = PaddingMode.Zeros, Mode = CipherMode.CBC, BlockSize = 128 };
				// The AES key and IV arrive RSA-encrypted with PKCS#1 v1.5 padding, so Decrypt is
				// called with false.
				aes.Key = broker.Decrypt(block("KEY"), false);
				aes.IV = broker.Decrypt(block("IV"), false);
				byte[] cipher = block("MESSAGE");
				// Zero padding leaves NUL bytes after the XML, and TrimEnd removes them.
				string order = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length)).TrimEnd('\0');
				Assert.Contains("<subject>secret</subject>", order);

				// Overwriting the modulus through the same row and rebuilding the settings shows
				// the result of an unreadable key: CryptoService stays null and the log records
				// the failure.
				data.Tables["RSAKeyValue"].Rows[0][0] = "not a key";
				UseSettings("localhost:" + m_broker.Port, row);
				Assert.Null(SyteRelModule.Settings.CryptoService);
				Assert.Contains("Cannot load RSA key", File.ReadAllText(LogHandler.LogFile));
			}
			finally
			{
				// Restores the plain settings so that later tests do not encrypt.
				typeof(SyteRelModule).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, plain);
			}
		}

		[Fact]
		public void FailedSendLeavesNoArchivedMessage()
		{
			Host.Start();
			SyteRelSettings plain = SyteRelModule.Settings;
			string subject = Host.Unique("failed");
			Message message = NewMessage(subject, DateTime.MinValue);
			try
			{
				UseSettings("localhost:1", null);
				Assert.ThrowsAny<Exception>(() => SyteRelHandler.Send(message, false));
			}
			finally
			{
				typeof(SyteRelModule).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, plain);
			}
			Assert.Null(SyteRelHandler.GetMessageByGuid(message.Guid));
		}

		[Fact]
		public void StripTagAndAttributeRemoveActiveContent()
		{
			string html = "<p onClick=\"x()\" class=a>A</p><SCRIPT type=\"text/javascript\">evil()</script><br ONLOAD='y'/>"
				+ "<object data=\"o\"><embed src=\"e\"/></object><applet code=x>j</APPLET><embed src=\"f\"><script src=\"s.js\"/>";
			foreach (string tag in new[] { "script", "object", "embed", "applet" })
				html = SyteRelHandler.StripTag(html, tag);
			// StripAttribute takes a regex for the attribute name. It also removes the space
			// before the attribute, so "<br ONLOAD='y'/>" becomes "<br/>".
			Assert.Equal("<p class=a>A</p><br/>", SyteRelHandler.StripAttribute(html, "on\\w+"));
		}
	}
}
