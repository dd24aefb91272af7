/*
 * Reads and writes the module's message archive and its tracking rows (bounces, opens, link
 * clicks), imports recipient lists from XML or semicolon-delimited text, and builds and mails the
 * order mail, optionally encrypted. ImportRecipients works out the stream format and stores the
 * stream, reader and attribute names in thread-static fields. It then hands the recipient source a
 * parameterless delegate that pulls one Recipient at a time from that shared state, so these
 * fields must be set before the source starts reading. Every method that writes to the database
 * opens, commits and rolls back its own transaction only when none is already open, so an outer
 * caller's transaction stays in charge.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.IO;
using Quiksoft.EasyMail.SMTP;

using StarSuite.Core.Modules;
using StarSuite.Core.Licensing;
using StarSuite.Core.Data;

namespace SyteRel.Core.Data
{
	#region SyteRelFactory

	/// <summary>
	/// Summary description for SyteRelFactory.
	/// </summary>
	public class SyteRelFactory
	{
		#region Fields

		/// <summary>
		/// Separates columns in text imports; both the recipient regex and each Split use it.
		/// </summary>
		private const char TEXT_COLUMN_DELIMETER = ';';

		/// <summary>
		/// Import state shared with the parameterless delegates GetNextRecipientFromXML and
		/// GetNextRecipientFromText. ImportRecipients sets these fields before the source starts
		/// pulling recipients; each thread has its own, so imports running at once keep apart.
		/// </summary>
		[ThreadStatic]
		private static Hashtable m_attributes = null;
		/// <summary>
		/// Reader over the imported stream; ImportRecipientsFromText reads the header line with it
		/// and GetNextRecipientFromText reads the data lines.
		/// </summary>
		[ThreadStatic]
		private static StreamReader m_currentStreamReader = null;
		[ThreadStatic]
		private static Stream m_currentStream = null;
		/// <summary>
		/// Created by ImportRecipientsFromXml; GetNextRecipientFromXML continues reading from
		/// wherever the attribute header ended.
		/// </summary>
		[ThreadStatic]
		private static XmlTextReader m_currentXmlReader = null;

		private static System.Text.RegularExpressions.Regex m_recipientFromTextRegex =
			new System.Text.RegularExpressions.Regex(String.Concat(@"^\w[\w\-\._]*@[\w\-\.]+(?:", TEXT_COLUMN_DELIMETER, @".*)?$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
		
		#endregion

		#region Internal Methods

		internal static RecipientContainer ImportRecipients(string name, Stream stream, IRecipientSource source, ISite site)
		{
			LicenseProvider.Validate(typeof(SyteRelHandler));

			// The import state is set before the format is known, because both importers and their
			// delegates read these fields.
			m_currentStream = stream;
			m_currentStreamReader = new StreamReader(stream);
			m_attributes = new Hashtable();

			// An empty stream gives null here, so it becomes "" and falls through to the
			// empty-file exception below.
			string firstLine = m_currentStreamReader.ReadLine() ?? "";
			// StreamReader buffers more than the one line it returned, so the buffer is dropped
			// and the stream rewound. The chosen importer then starts again from byte 0, which
			// needs a seekable stream.
			m_currentStreamReader.DiscardBufferedData();
			stream.Seek(0, System.IO.SeekOrigin.Begin);

			// XML is chosen only when the first line starts exactly with the XML declaration;
			// leading whitespace sends the file to the text importer.
			if (firstLine.IndexOf(@"<?xml") == 0)
			{
				// assume the stream is xml
				return ImportRecipientsFromXml(name, source, site);
			}
			else if (firstLine.Length > 0)
			{
				// assume it is delimited text
				return ImportRecipientsFromText(name, source, site);
			}
			else
			{
				// we seem to have an empty file
				throw new InvalidFileFormatException();
			}
		}
		
		internal static MessageCollection GetMessages(ISite site)
		{
			LicenseProvider.Validate(typeof(SyteRelHandler));

			string spName = "spSyteRelGetMessages";

			// With no site, a null parameter is passed to the procedure.
			using (DbDataReader dr = DatabaseHandler.GetReader(spName, (site != null ? (object)site.ID : null)))
			{
				MessageCollection messages = new MessageCollection();
				
				while (dr.Read())
				{
					messages.Add(ConstructMessage(dr));
				}

				return messages;
			}
		}
		
		internal static RecipientContainer ImportRecipientsFromXml(string name, IRecipientSource source, ISite site)
		{
			// Reads the shared stream directly, which ImportRecipients has already rewound to the
			// start.
			m_currentXmlReader = new XmlTextReader(m_currentStream);
			// Setting the resolver to null stops the reader from loading external DTDs or entities
			// that the file refers to.
			m_currentXmlReader.XmlResolver = null;
			XmlReader xmlReader = m_currentXmlReader;

			bool isAttribute = false;
			
			// Builds the id-to-name map from the <attribute> elements inside <attributes> and
			// leaves the reader just after </attributes>, so the delegate carries on from the
			// first recipient.
			while (xmlReader.Read())
			{
				string elementName = xmlReader.Name.ToLower();
				
				if (elementName == "attributes" && xmlReader.NodeType == XmlNodeType.Element)
				{
					isAttribute = true;
				}

				if (isAttribute && elementName == "attribute" && xmlReader.NodeType == XmlNodeType.Element)
				{
					string id = xmlReader.GetAttribute("id");
					// ReadString moves the reader past the element's text, so the name checks on
					// the next Read see the following node.
					string attributeName = xmlReader.ReadString();
					
					// the element content is the name of the attribute
					m_attributes[id] = attributeName;
				}
				
				if (elementName == "attributes" && xmlReader.NodeType == XmlNodeType.EndElement)
				{
					// we are done reading the attributes, now call the method to import the recipients
					isAttribute = false;
					return source.ImportRecipients(name, new RecipientImportDelegate(GetNextRecipientFromXML), site);
				}
			}

			// Reached only when the document has no closing </attributes>; the source is then
			// never called.
			return null;
		}

		/// <summary>
		/// Returns the next recipient, or null once the document ends, which tells the source to
		/// stop pulling. Each call reads forward until a &lt;/recipient&gt; end tag.
		/// </summary>
		internal static Recipient GetNextRecipientFromXML()
		{
			XmlReader xmlReader = m_currentXmlReader;
			string email = "";
			AttributeCollection attributes = new AttributeCollection();
			bool isRecipient = false;
			bool insideAttributeList = false;
			
			while (xmlReader.Read())
			{
				string elementName = xmlReader.Name.ToLower();
				
				if (elementName == "recipient" && xmlReader.NodeType == XmlNodeType.Element)
				{
					isRecipient = true;
				}

				if (elementName == "attributelist" && xmlReader.NodeType == XmlNodeType.Element)
				{
					insideAttributeList = true;
				}
				
				if (isRecipient && elementName == "email" && xmlReader.NodeType == XmlNodeType.Element)
				{
					// The email is taken only between <recipient> and its end tag.
					email = xmlReader.ReadString();
				}

				if (insideAttributeList && elementName == "attribute" && xmlReader.NodeType == XmlNodeType.Element)
				{
					string id = xmlReader.GetAttribute("id");
					string value = xmlReader.ReadString();
					// The value's name is looked up from the id declared in the header; an id
					// missing from the header gives a null name.
					attributes.Add(new Attribute((string)m_attributes[id], value));
				}

				if (elementName == "attributelist" && xmlReader.NodeType == XmlNodeType.EndElement)
				{
					insideAttributeList = false;
				}
				
				if (elementName == "recipient" && xmlReader.NodeType == XmlNodeType.EndElement)
				{
					// we have a new recipient, initialize a new recipient, fortunately we have an attribute collection right here
					if (m_attributes.Count != attributes.Count)
					{
						throw new InvalidFileFormatException(String.Format("The number of attributes does not match for recipient '{0}'.", email));
					}
					
					isRecipient = false;
					return new Recipient(email, false, attributes);
				}
			}

			// End of document: no more recipients.
			return null;
		}
		
		/// <summary>
		/// Returns the next data line as a recipient, or null at end of stream. Lines that fail the
		/// address regex are skipped silently.
		/// </summary>
		internal static Recipient GetNextRecipientFromText()
		{
			string line = "";

			// line starts as "" so that the loop reads at least once.
			while (line != null && !m_recipientFromTextRegex.IsMatch(line))
			{
				line = m_currentStreamReader.ReadLine();
			}

			if (line == null)
			{
				return null;
			}
			
			string[] columns = line.Split(TEXT_COLUMN_DELIMETER);

			// check that the number of columns matches with the number defined
			if (columns.Length == m_attributes.Count)
			{
				AttributeCollection attributes = new AttributeCollection();

				// Column 0 is the email, so attribute names start at header index 1. In the
				// example above this gives first=Ann and last=Lee.
				for (int i = 1; i < columns.Length; i++)
				{
					attributes.Add(new Attribute((string)m_attributes[i], columns[i]));
				}
				
				return new Recipient(columns[0], false, attributes);
			}
			else
			{
				// Split always returns at least one element, so columns[0] is the raw leading text
				// used to name the line in the message.
				throw new InvalidFileFormatException(String.Format("The number of columns does not match for recipient '{0}'.", (columns.Length >0 ? columns[0] : "")));
			}
		}

		internal static RecipientContainer ImportRecipientsFromText(string name, IRecipientSource source, ISite site)
		{
			// Reading again after the rewind gives the header line, which holds the attribute
			// names.
			string firstLine = m_currentStreamReader.ReadLine();
			string[] attributes = firstLine.Split(TEXT_COLUMN_DELIMETER);

			if (attributes.Length == 0)
			{
				// this should never happen
				throw new InvalidFileFormatException();
			}

			// add the attributes to our attribute storage
			for (int i = 0; i < attributes.Length; i++)
			{
				// Keys are the int column positions, which GetNextRecipientFromText uses to look
				// up each column's name.
				m_attributes.Add(i, attributes[i]);
			}

			return source.ImportRecipients(name, new RecipientImportDelegate(GetNextRecipientFromText), site);
		}

		#endregion

		#region Ordermail methods

		/// <summary>
		/// Archives the message, writes the order mail into a memory-backed stream, encrypts it
		/// when a crypto service is configured, and mails the result to the broker address. The
		/// archive row is committed only after the send succeeds, so when this method owns the
		/// transaction a failed send rolls the row back.
		/// </summary>
		internal static void SendOrderMail(Message message, string email, bool optimizeForSpamFilter)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				// generate a stream to hold the ordermail output
				Stream untransformedStream = new OrderMailStream();

				byte[] encSymKey = null;
				byte[] encSymIV = null;

				Stream outputStream;

				if (SyteRelModule.Settings.CryptoService != null)
				{
					// we are to create an encrypted ordermessage
					RijndaelManaged rDel = new RijndaelManaged();
					rDel.Padding = PaddingMode.Zeros;
					rDel.Mode = CipherMode.CBC;
					rDel.BlockSize = 128;

					// encrypt the symmetric key and the initialization vector
					encSymKey = SyteRelModule.Settings.CryptoService.Encrypt(rDel.Key, false);
					encSymIV = SyteRelModule.Settings.CryptoService.Encrypt(rDel.IV, false);

					// create the symmetric encryptor interface
					ICryptoTransform encrypt = rDel.CreateEncryptor();

					// create the cryptostream
					outputStream = new CryptoStream(untransformedStream, encrypt, CryptoStreamMode.Write);
				}
				else
				{
					outputStream = untransformedStream;
				}

				// add message to archive
				message = AddMessage(message, (email != null && email != ""));

				SyteRelHandler.BuildOrderMail(outputStream, message, email, optimizeForSpamFilter);

				// FlushFinalBlock writes the last, padded block. Without it the tail of the output
				// would be missing from untransformedStream.
				if (SyteRelModule.Settings.CryptoService != null)
				{
					((CryptoStream)outputStream).FlushFinalBlock();
				}

				// the message body output string
				string body;

				if (SyteRelModule.Settings.CryptoService != null)
				{
					// return the encrypted body
					body = BuildEncryptedOrderMailBody(untransformedStream, encSymKey, encSymIV);
				}
				else
				{
					// The stream was written to its end and must be rewound before it is decoded.
					untransformedStream.Seek(0, SeekOrigin.Begin);

					// return the plain text body
					Decoder decoder = SyteRelModule.Settings.Encoding.GetDecoder();

					// Bytes are decoded in 16 KB blocks. The decoder keeps its state between
					// calls, so a multibyte character split across two blocks still decodes
					// correctly.
					byte[] data = new byte[16384];
					StringBuilder builder = new StringBuilder();

					int numOfBytes;

					do
					{
						// fetch the bytes
						numOfBytes = untransformedStream.Read(data, 0, data.Length);

						// number of chars there will be
						int numOfChars = decoder.GetCharCount(data, 0, numOfBytes, false);

						// decode bytestream and add it
						char[] chars = new char[numOfChars];
						decoder.GetChars(data, 0, numOfBytes, chars, 0, false);
						builder.Append(chars);

						// if the whole block was filled, we need to continue reading
					} while (numOfBytes == data.Length);

					body = builder.ToString();
				}

				// close the stream
				untransformedStream.Close();

				// send the message

				// Set the license
				License.Key = "YOUR-EASYMAIL-LICENSE-KEY";

				EmailMessage messageToSend = new EmailMessage();

				// add headers
				messageToSend.CustomHeaders.Add("SyteRel-OrderMail-Version", "2.0");
				messageToSend.CharsetEncoding = SyteRelModule.Settings.Encoding;
				messageToSend.Recipients.Add(SyteRelModule.Settings.BrokerAddress);
				messageToSend.From.Email = SyteRelModule.Settings.SyteRelFromAddress;

				// MinValue means "not scheduled"; any later date marks the subject as scheduled.
				if (message.ScheduledSendDate > System.DateTime.MinValue)
				{
					// This is a scheduled ordermail, add that to the subject
					messageToSend.Subject = "schedule: " + SyteRelHandler.GetCheckSum(body).ToString();
				}
				else
				{
					// The subject is a checksum of the final body text, encrypted or plain.
					messageToSend.Subject = SyteRelHandler.GetCheckSum(body).ToString();
				}

				// Add the bodypart
				if (SyteRelModule.Settings.CryptoService != null)
				{
					messageToSend.BodyParts.Add(body, BodyPartFormat.Plain, BodyPartEncoding.None);
				}
				else
				{
					messageToSend.BodyParts.Add(body, BodyPartFormat.Plain, BodyPartEncoding.Base64);
				}

				//Initialise an SMTP object.
				SMTP smtp = new SMTP();
				smtp.SMTPServers.Add(new SMTPServer(SyteRelModule.Settings.MailServer));

				smtp.Send(messageToSend);
				
				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					// Commit happens only after the SMTP send returns, so the archive row and the
					// sent mail succeed or fail together.
					DatabaseHandler.Commit();
				}
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Wraps the encrypted stream in an armored text block: a header with the assembly version,
		/// the ciphertext as base64 lines, then separate blocks for the encrypted key and IV.
		/// </summary>
		internal static string BuildEncryptedOrderMailBody(Stream stream, byte[] encSymKey, byte[] encSymIV)
		{	
			StringBuilder body = new StringBuilder();

			body.AppendLine("-----BEGIN ORDERMAIL MESSAGE-----");
			body.AppendLine("Version: SyteRel Client " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
			body.AppendLine();

			// Run through the stream and add the data
			stream.Position = 0;

			int runner = 0;
			// Reads 57 bytes per line, which encodes to 76 base64 characters. A 130-byte stream
			// gives chunks of 57, 57 and 16, so lines of 76, 76 and 24 characters.
			while (stream.Position < stream.Length)
			{
				long toRead = (stream.Length - runner) < 57 ? (stream.Length - runner) : 57;
				byte[] buffer = new byte[toRead];

				stream.Read(buffer, 0, (int)toRead);

				body.AppendLine(Convert.ToBase64String(buffer));
				runner += 57;
			}

			body.AppendLine("-----END ORDERMAIL MESSAGE-----");

			// Add the symkey
			body.AppendLine("-----BEGIN ORDERMAIL KEY-----");
			// InsertLineBreaks wraps the base64 key and IV at 76 characters, the same width as the
			// message lines.
			body.AppendLine(Convert.ToBase64String(encSymKey, Base64FormattingOptions.InsertLineBreaks));
			body.AppendLine("-----END ORDERMAIL KEY-----");

			// Add the symiv
			body.AppendLine("-----BEGIN ORDERMAIL IV-----");
			body.AppendLine(Convert.ToBase64String(encSymIV, Base64FormattingOptions.InsertLineBreaks));
			body.AppendLine("-----END ORDERMAIL IV-----");

			return body.ToString();
		}

		#endregion


		#region Database services

		/// <summary>
		/// Records a bounce for the message and email; it joins the caller's transaction if one is
		/// open.
		/// </summary>
		internal static void AddBounce(Message message, string email)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				string spName = "spSyteRelAddBounce";
				
				// Add the bounce to the database
				DatabaseHandler.ExecuteNonQuery(true, spName, message.ID, email);

				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					DatabaseHandler.Commit();
				}
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Records an open, also storing the id of the message's recipient container.
		/// </summary>
		internal static void AddOpenedMessage(Message message, string email)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				string spName = "spSyteRelAddMessageOpened";
				
				// Add the opened message to the database
				DatabaseHandler.ExecuteNonQuery(true, spName, message.ID, email, message.RecipientContainer.ID);

				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					DatabaseHandler.Commit();
				}
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Column 0 of each row is the URL and column 1 its click count.
		/// </summary>
		internal static MessageLinkCollection GetLinks(Message message)
		{
			string spName = "spSyteRelGetLinksByMessage";
			
			using(DbDataReader dr = DatabaseHandler.GetReader(spName, message.ID))
			{
				MessageLinkCollection links = new MessageLinkCollection();

				while (dr.Read())
				{
					string url = dr.GetString(0);
					int numOfClicks = dr.GetInt32(1);

					links.Add(new MessageLink(url, numOfClicks));
				}

				return links;
			}
		}

		/// <summary>
		/// Inserts the message and returns the stored copy, read back by the id the procedure
		/// returns. That copy carries the id and create date set by the database.
		/// </summary>
		internal static Message AddMessage(Message message, bool isPreview)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				string spName = "spSyteRelAddMessage";

				// Add the message to the database.
				int messageId = Convert.ToInt32(
					DatabaseHandler.GetScalar(
						true,
						spName,
						message.Subject,
						message.BodyText,
						message.BodyHtml,
						message.RecipientContainer.NumOfRecipients,
						message.FromAddress,
						message.FromName,
						(message.ScheduledSendDate != System.DateTime.MinValue ? (object)message.ScheduledSendDate : null),
						message.RecipientContainer.ID,
						message.RecipientContainer.Source.ID,
						isPreview,
						(message.RecipientContainer.Site != null ? (object)message.RecipientContainer.Site.ID : null),
						message.Guid));

				// The read-back runs inside the same transaction, before the commit.
				Message messageToReturn = SyteRelHandler.GetMessage(messageId);

				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					DatabaseHandler.Commit();
				}

				return messageToReturn;
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Returns null when no row has this id.
		/// </summary>
		internal static Message GetMessage(int messageId)
		{
			Message message = null;

			string spName = "spSyteRelGetMessage";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, messageId))
			{
				if (dr.Read())
				{
					message = ConstructMessage(dr);
				}
			}

			return message;
		}

		/// <summary>
		/// Returns null when no row has this guid.
		/// </summary>
		internal static Message GetMessageByGuid(Guid messageGuid)
		{
			Message message = null;

			string spName = "spSyteRelGetMessageByGuid";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, messageGuid))
			{
				if (dr.Read())
				{
					message = ConstructMessage(dr);
				}
			}

			return message;
		}

		/// <summary>
		/// Records one click on a URL in the message by the given email.
		/// </summary>
		internal static void AddMessageLinkClick(Message message, string email, string url)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				string spName = "spSyteRelAddMessageLinkClick";
				
				// Add the link click to the database
				DatabaseHandler.ExecuteNonQuery(true, spName, message.ID, email, url, message.RecipientContainer.ID);

				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					DatabaseHandler.Commit();
				}
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}
		

		internal static StringCollection GetMessageBouncedAddresses(Message message)
		{
			StringCollection addresses = new StringCollection();
			
			string spName = "spSyteRelGetBouncedByMessage";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, message.ID))
			{
				while (dr.Read())
				{
					addresses.Add(dr.GetString(0));
				}
			}

			return addresses;
		}

		internal static StringCollection GetMessageOpenedAddresses(Message message)
		{
			StringCollection addresses = new StringCollection();
			
			string spName = "spSyteRelGetOpenedByMessage";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, message.ID))
			{
				while (dr.Read())
				{
					addresses.Add(dr.GetString(0));
				}
			}

			return addresses;
		}

		internal static MessageLinkClickCollection GetMessageClickedAddresses(Message message)
		{
			MessageLinkClickCollection addresses = new MessageLinkClickCollection();
			
			string spName = "spSyteRelGetClickedByMessage";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, message.ID))
			{
				while (dr.Read())
				{
					// Column 1 is passed as the first constructor argument and column 0 as the
					// second.
					addresses.Add(new MessageLinkClick(dr.GetString(1), dr.GetString(0)));
				}
			}

			return addresses;
		}

		/// <summary>
		/// Returns a list whose index is the day of year and whose value is the number of opens
		/// that day, with 0 for days that had none. Rows (5, day 2) and (3, day 4) give [0, 0, 5,
		/// 0, 3]. Gap filling relies on rows arriving in ascending day order.
		/// </summary>
		internal static ArrayList GetMessageOpenedPerDay(Message message)
		{
			ArrayList openedPerDay = new ArrayList();
			
			string spName = "spSyteRelGetOpenedPerDay";

			using (DbDataReader dr = DatabaseHandler.GetReader(spName, message.ID))
			{
				int lastDayOfYear = 0;
				
				while (dr.Read())
				{
					int numOfMessages = dr.GetInt32(0);
					int dayOfYear = dr.GetInt32(1);

					// fill in gaps with 0:s
					while (lastDayOfYear++ < dayOfYear)
					{
						openedPerDay.Add(0);
					}
					
					// add the number of messages for that day
					openedPerDay.Add(numOfMessages);
				}
			}

			return openedPerDay;
		}

		internal static void ArchiveMessage(Message message)
		{
			// Open Database and start transaction
			bool nestedTransaction = DatabaseHandler.InTransaction;
			if (!nestedTransaction)
			{
				DatabaseHandler.BeginTransaction();
			}

			try
			{
				string spName = "spSyteRelArchiveMessage";
				
				// Archive the message
				DatabaseHandler.ExecuteNonQuery(spName, message.ID);

				// Commit the transaction to the database
				if (!nestedTransaction)
				{
					DatabaseHandler.Commit();
				}
			}
			catch (Exception)
			{
				if (!nestedTransaction)
				{
					DatabaseHandler.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Searches non-preview, unarchived messages. Each filter is added only when its argument
		/// is set: a non-null object, a non-empty subject, or a date other than MinValue. A null
		/// site matches only rows that have no site.
		/// </summary>
		internal static MessageCollection SearchMessages(ISite site, IRecipientSource source, RecipientContainer recipientContainer, string subject, DateTime startDate, DateTime endDate)
		{
			// The column order must match the indexes read by ConstructMessage, including
			// intNumOfUniqueBounced at 15 and unqID at 16.
			string sql = "SELECT\tintID, strSubject, strBodyText, strBodyHtml, intNumOfOpened, intNumOfUniqueOpened, intNumOfRecipients, intNumOfBounced, intNumOfClicks, strFromAddress, strFromName, datScheduledSendDate, datCreateDate, unqRecipientContainerID, unqSourceID, intNumOfUniqueBounced, unqID FROM tblSyteRelMessage WHERE blnIsPreview = 0 AND blnArchived = 0 ";
			
			List<SqlParameter> param = new List<SqlParameter>();

			if (site != null)
			{
				sql += " AND intSiteID=@intSiteID";
				param.Add(new SqlParameter("@intSiteID", site.ID));
			}
			else
			{
				sql += " AND intSiteID IS NULL";
			}

			if (recipientContainer != null)
			{
				sql += " AND unqRecipientContainerID = @unqRecipientContainerID";
				param.Add(new SqlParameter("@unqRecipientContainerID", recipientContainer.ID));
			}
			if (source != null)
			{
				sql += " AND unqSourceID = @unqSourceID";
				param.Add(new SqlParameter("@unqSourceID", source.ID));
			}
			if (subject != null && subject != "")
			{
				sql += " AND strSubject LIKE @strSubject";
				// Subject matches anywhere in the text. The value is sent as a parameter, though %
				// or _ typed by the user still act as LIKE wildcards.
				param.Add(new SqlParameter("@strSubject", "%" + subject + "%"));
			}
			if (startDate != DateTime.MinValue)
			{
				// The date range is inclusive and tests the scheduled date, falling back to the
				// create date when the scheduled date is NULL.
				sql += " AND COALESCE(datScheduledSendDate, datCreateDate) >= @datStartDate";
				param.Add(new SqlParameter("@datStartDate", startDate));
			}
			if (endDate != DateTime.MinValue)
			{
				sql += " AND COALESCE(datScheduledSendDate, datCreateDate) <= @datEndDate";
				param.Add(new SqlParameter("@datEndDate", endDate));
			}

			using (DbCommand cmd = DatabaseHandler.GetCommand(false, sql, CommandType.Text))
			{
				cmd.Parameters.AddRange(param.ToArray());

				using (DbDataReader dr = cmd.ExecuteReader())
				{
					MessageCollection messages = new MessageCollection();

					while (dr.Read())
					{
						messages.Add(ConstructMessage(dr));
					}

					return messages;
				}
			}
		}

		#endregion

		#region Private helper methods

		/// <summary>
		/// Maps a row with the column layout used by SearchMessages and the message procedures into
		/// a Message. Column 15 holds the unique bounce count and is read out of order.
		/// </summary>
		private static Message ConstructMessage(IDataReader reader)
		{
			int id = reader.GetInt32(0);
			string subject = reader.GetString(1);
			string bodyText = reader.GetString(2);
			string bodyHtml = reader.GetString(3);
			int numOfOpened = reader.GetInt32(4);
			int numOfUniqeOpened = reader.GetInt32(5);
			int numOfRecipients = reader.GetInt32(6);
			int numOfBounced = reader.GetInt32(7);
			int numOfUniqueBounced = reader.GetInt32(15);
			int numOfClicks = reader.GetInt32(8);
			string fromAddress = reader.GetString(9);
			string fromName = reader.GetString(10);
			
			DateTime scheduledSendDate = DateTime.MinValue;
			// Only the scheduled date may be NULL; it maps to MinValue, which the rest of the code
			// reads as "not scheduled".
			if (!reader.IsDBNull(11))
			{
				scheduledSendDate = reader.GetDateTime(11);
			}

			DateTime createDate = reader.GetDateTime(12);

			Guid containerId = reader.GetGuid(13);
			Guid sourceId = reader.GetGuid(14);

			Guid guid = reader.GetGuid(16);

			return new Message(id, subject, bodyText, bodyHtml, containerId, sourceId, numOfOpened, numOfUniqeOpened, numOfRecipients, numOfBounced, numOfUniqueBounced, numOfClicks, fromAddress, fromName, scheduledSendDate, createDate, guid);
		}

		#endregion
	}

	#endregion
}
