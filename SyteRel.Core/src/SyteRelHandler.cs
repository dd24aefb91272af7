using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using StarSuite.Core;
using StarSuite.Core.Modules;
using SyteRel.Core.Data;

namespace SyteRel.Core
{
	/// <summary>
	/// The public facade of SyteRel: messages, statistics, imports and the order mail.
	/// </summary>
	public class SyteRelHandler
	{
		#region Messages

		public static Message GetMessage(int messageId)
		{
			return SyteRelFactory.GetMessage(messageId);
		}

		public static Message GetMessageByGuid(Guid messageGuid)
		{
			return SyteRelFactory.GetMessageByGuid(messageGuid);
		}

		public static MessageLinkCollection GetLinks(Message message)
		{
			return SyteRelFactory.GetLinks(message);
		}

		public static MessageCollection SearchMessages(ISite site, IRecipientSource source, RecipientContainer recipientContainer, string subject, DateTime startDate, DateTime endDate)
		{
			return SyteRelFactory.SearchMessages(site, source, recipientContainer, subject, startDate, endDate);
		}

		public static void ArchiveMessage(Message message)
		{
			SyteRelFactory.ArchiveMessage(message);
		}

		#endregion

		#region Statistics

		public static void AddBounce(Message message, string email)
		{
			SyteRelFactory.AddBounce(message, email);
		}

		public static void AddOpenedMessage(Message message, string email)
		{
			SyteRelFactory.AddOpenedMessage(message, email);
		}

		public static void AddMessageLinkClick(Message message, string email, string url)
		{
			SyteRelFactory.AddMessageLinkClick(message, email, url);
		}

		public static ArrayList GetMessageOpenedPerDay(Message message)
		{
			return SyteRelFactory.GetMessageOpenedPerDay(message);
		}

		public static StringCollection GetMessageOpenedAddresses(Message message)
		{
			return SyteRelFactory.GetMessageOpenedAddresses(message);
		}

		public static StringCollection GetMessageBouncedAddresses(Message message)
		{
			return SyteRelFactory.GetMessageBouncedAddresses(message);
		}

		public static MessageLinkClickCollection GetMessageClickedAddresses(Message message)
		{
			return SyteRelFactory.GetMessageClickedAddresses(message);
		}

		#endregion

		#region Import

		/// <summary>
		/// Imports a recipient file as a new list. The admin page runs this on a background thread,
		/// so a failure is written to the log and null is returned.
		/// </summary>
		public static RecipientContainer ImportRecipients(string name, Stream stream, IRecipientSource source, ISite site)
		{
			try
			{
				return SyteRelFactory.ImportRecipients(name, stream, source, site);
			}
			catch (Exception e)
			{
				LogHandler.WriteLogEntry("Could not import recipients to '" + name + "': " + e.Message, LogEntryType.Error);
				return null;
			}
		}

		#endregion

		#region Order mail

		public static void Send(Message message, bool optimizeForSpamFilter)
		{
			SyteRelFactory.SendOrderMail(message, null, optimizeForSpamFilter);
		}

		/// <summary>
		/// Sends the message to the preview address only.
		/// </summary>
		public static void Send(Message message, string previewAddress, bool optimizeForSpamFilter)
		{
			SyteRelFactory.SendOrderMail(message, previewAddress, optimizeForSpamFilter);
		}

		/// <summary>
		/// Writes the order mail of the message to the stream in the configured encoding and leaves
		/// the stream open. With an e-mail address, that address is the only recipient; otherwise
		/// every subscribed recipient of the message's list.
		/// </summary>
		internal static void BuildOrderMail(Stream stream, Message message, string email, bool optimizeForSpamFilter)
		{
			SyteRelSettings settings = SyteRelModule.Settings;
			StringWriter text = new EncodedStringWriter(settings.Encoding);
			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Indent = true;

			using (XmlWriter xml = XmlWriter.Create(text, xmlSettings))
			{
				xml.WriteStartElement("ordermail");
				xml.WriteAttributeString("version", "2.0");
				xml.WriteStartElement("message");
				xml.WriteAttributeString("id", message.ID.ToString());
				xml.WriteAttributeString("guid", message.Guid.ToString());
				xml.WriteElementString("subject", message.Subject);
				xml.WriteElementString("fromName", message.FromName);
				xml.WriteElementString("fromAddress", message.FromAddress);
				xml.WriteElementString("bodyText", message.BodyText);
				xml.WriteElementString("bodyHtml", message.BodyHtml);
				if (message.ScheduledSendDate != DateTime.MinValue)
					xml.WriteElementString("scheduledSendDate", XmlConvert.ToString(message.ScheduledSendDate, XmlDateTimeSerializationMode.Unspecified));
				xml.WriteElementString("optimizeForSpamFilter", XmlConvert.ToString(optimizeForSpamFilter));
				xml.WriteElementString("goMailUrl", settings.GoMailURL);
				xml.WriteElementString("goMailImageUrl", settings.GoMailImageURL);
				xml.WriteEndElement();

				xml.WriteStartElement("recipients");
				if (email != null && email != "")
				{
					xml.WriteStartElement("recipient");
					xml.WriteAttributeString("email", email);
					xml.WriteEndElement();
				}
				else
				{
					foreach (Recipient recipient in message.RecipientContainer.GetRecipients())
					{
						if (recipient.IsUnsubscribed)
							continue;
						xml.WriteStartElement("recipient");
						xml.WriteAttributeString("id", recipient.ID.ToString());
						xml.WriteAttributeString("email", recipient.Email);
						foreach (Attribute attribute in recipient.Attributes)
						{
							xml.WriteStartElement("attribute");
							xml.WriteAttributeString("name", attribute.Name);
							xml.WriteString(attribute.Value);
							xml.WriteEndElement();
						}
						xml.WriteEndElement();
					}
				}
				xml.WriteEndElement();
				xml.WriteEndElement();
			}

			byte[] bytes = settings.Encoding.GetBytes(text.ToString());
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		/// <summary>
		/// The CRC-32 of the text's bytes in the configured encoding, which the broker recomputes.
		/// </summary>
		internal static uint GetCheckSum(string text)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in SyteRelModule.Settings.Encoding.GetBytes(text))
			{
				crc ^= b;
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}

		/// <summary>
		/// Removes the named elements with what they enclose, and lone or self-closing tags of
		/// that name.
		/// </summary>
		public static string StripTag(string html, string tag)
		{
			string name = Regex.Escape(tag);
			html = Regex.Replace(html, @"<" + name + @"\b[^>]*(?<!/)>.*?</" + name + @"\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return Regex.Replace(html, @"</?" + name + @"\b[^>]*>", "", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Removes from every tag the attributes whose name matches the pattern.
		/// </summary>
		public static string StripAttribute(string html, string namePattern)
		{
			Regex attribute = new Regex(@"\s+(?:" + namePattern + @")(?:\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+))?(?=[\s/>])", RegexOptions.IgnoreCase);
			return Regex.Replace(html, @"<[a-zA-Z][^>]*>", delegate(Match tag) { return attribute.Replace(tag.Value, ""); });
		}

		/// <summary>
		/// A string writer that names the order mail's encoding in the XML declaration.
		/// </summary>
		private class EncodedStringWriter : StringWriter
		{
			private Encoding m_encoding;

			public EncodedStringWriter(Encoding encoding)
			{
				m_encoding = encoding;
			}

			public override Encoding Encoding
			{
				get { return m_encoding; }
			}
		}

		#endregion
	}
}
