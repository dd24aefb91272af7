using System;
using System.Collections;

namespace SyteRel.Core
{
	/// <summary>
	/// Summary description for Message.
	/// </summary>
	public class Message
	{
		#region Fields

		private int m_id;
		private string m_subject;
		private string m_bodyText;
		private string m_bodyHtml;
		private int m_numOfOpened;
		private int m_numOfUniqueOpened;
		private int m_numOfRecipients;
		private int m_numOfBounced;
		private int m_numOfUniqueBounced;
		private int m_numOfClicks;
		private string m_fromAddress;
		private string m_fromName;
		private Guid m_containerId;
		private Guid m_sourceId;
		private Guid m_guid;
		private DateTime m_createDate = DateTime.Now;
		private DateTime m_scheduledSendDate = DateTime.MinValue;
		
		#endregion

		/// <summary>
		/// Every other constructor chains to this one, which sets all fields.
		/// </summary>
		internal Message(
			int id,
			string subject,
			string bodyText,
			string bodyHtml,
			Guid containerId,
			Guid sourceId,
			int numOpened,
			int numUniqueOpened,
			int numRecipients,
			int numBounced,
			int numUniqueBounced,
			int numClicks,
			string fromAddress,
			string fromName,
			DateTime scheduledSendDate,
			DateTime createDate,
			Guid guid)
		{
			m_id = id;
			m_subject = subject;
			m_bodyText = bodyText;
			m_bodyHtml = bodyHtml;
			m_containerId = containerId;
			m_sourceId = sourceId;
			m_numOfOpened = numOpened;
			m_numOfUniqueOpened = numUniqueOpened;
			m_numOfRecipients = numRecipients;
			m_numOfBounced = numBounced;
			m_numOfUniqueBounced = numUniqueBounced;
			m_numOfClicks = numClicks;
			m_fromAddress = fromAddress;
			m_fromName = fromName;
			m_scheduledSendDate = scheduledSendDate;
			m_createDate = createDate;
			m_guid = guid;
		}

		/// <summary>
		/// Builds a message object
		/// </summary>
		/// <param name="subject"></param>
		/// <param name="bodyText"></param>
		/// <param name="bodyHtml"></param>
		/// <param name="container"></param>
		/// <param name="fromAddress"></param>
		/// <param name="fromName"></param>
		/// <param name="scheduledSendDate"></param>
		public Message(string subject, string bodyText, string bodyHtml, RecipientContainer container, string fromAddress, string fromName, DateTime scheduledSendDate)
			: this(-1, subject, bodyText, bodyHtml, container.ID, container.Source.ID, 0, 0, 0, 0, 0, 0, fromAddress, fromName, scheduledSendDate, DateTime.MinValue, Guid.NewGuid())
		{
		}

		/// <summary>
		/// Builds a message object
		/// </summary>
		/// <param name="subject"></param>
		/// <param name="bodyText"></param>
		/// <param name="bodyHtml"></param>
		/// <param name="container"></param>
		/// <param name="fromAddress"></param>
		/// <param name="fromName"></param>
		public Message(string subject, string bodyText, string bodyHtml, RecipientContainer container, string fromAddress, string fromName)
			:this(subject, bodyText, bodyHtml, container, fromAddress, fromName, DateTime.MinValue)
		{
		}

		#region Properties

		/// <summary>
		/// Returns the id of the messsage
		/// </summary>
		public int ID
		{
			// -1 for a message built with a public constructor. AddMessage returns a new object
			// carrying the database id.
			get { return m_id; }
		}

		/// <summary>
		/// Returns or sets the subject of the message
		/// </summary>
		public string Subject
		{
			get
			{
				return m_subject;
			}
			set
			{
				m_subject = value;
			}
		}

		/// <summary>
		/// Returns or sets the text body of the message
		/// </summary>
		public string BodyText
		{
			get
			{
				return m_bodyText;
			}
			set
			{
				m_bodyText = value;
			}
		}

		/// <summary>
		/// Returns or sets the html body of the message. This property may be string.Empty.
		/// </summary>
		public string BodyHtml
		{
			get
			{
				return m_bodyHtml;
			}
			set
			{
				m_bodyHtml = value;
			}
		}

		/// <summary>
		/// Returns or sets the recipient container in which the recipient of the message is to be found
		/// </summary>
		public RecipientContainer RecipientContainer
		{
			get
			{
				// Resolved through the module on every read and not cached; only the container and
				// source ids are kept.
				return SyteRelModule.GetRecipientSource(m_sourceId).GetRecipientContainer(m_containerId);
			}
			set
			{
				// A null value throws NullReferenceException here.
				m_containerId = value.ID;
				m_sourceId = value.Source.ID;
			}
		}

		/// <summary>
		/// Returns the number of opened messages
		/// </summary>
		public int NumOfOpened
		{
			get
			{
				return m_numOfOpened;
			}
		}

		/// <summary>
		/// Returns the number of recipients who have opened the message
		/// </summary>
		public int NumOfUniqueOpened
		{
			get
			{
				return m_numOfUniqueOpened;
			}
		}

		/// <summary>
		/// Returns the number of recipients of this message
		/// </summary>
		public int NumOfRecipients
		{
			get
			{
				return m_numOfRecipients;
			}
		}

		/// <summary>
		/// Returns the number of bounced messages
		/// </summary>
		public int NumBounced
		{
			get
			{
				return m_numOfBounced;
			}
		}

		/// <summary>
		/// Returns the number of recipients of this message who have bounced
		/// </summary>
		public int NumUniqueBounced
		{
			get
			{
				return m_numOfUniqueBounced;
			}
		}

		/// <summary>
		/// Returns the number of links clicked in the message
		/// </summary>
		public int NumOfClicks
		{
			get
			{
				return m_numOfClicks;
			}
		}

		/// <summary>
		/// Returns the MessageLinkCollection containing the links in the message
		/// </summary>
		public MessageLinkCollection Links
		{
			get
			{
				// Queries the database on every access.
				return SyteRelHandler.GetLinks(this);
			}
		}

		/// <summary>
		/// Returns or sets the scheduled send date of the message/drip
		/// </summary>
		public DateTime ScheduledSendDate
		{
			get
			{
				// MinValue means not scheduled, and it is stored as NULL.
				return m_scheduledSendDate;
			}
			set
			{
				m_scheduledSendDate = value;
			}
		}

		/// <summary>
		/// Returns the date and time that the message was added to the database/archive
		/// </summary>
		public DateTime CreateDate
		{
			get
			{
				return m_createDate;
			}
		}

		/// <summary>
		/// Returns or sets the name of the sender of the message
		/// </summary>
		public string FromName
		{
			get
			{
				return m_fromName;
			}
			set
			{
				m_fromName = value;
			}
		}

		/// <summary>
		/// Returns or sets the e-mail address of the sender of the message
		/// </summary>
		public string FromAddress
		{
			get
			{
				return m_fromAddress;
			}
			set
			{
				m_fromAddress = value;
			}
		}

		/// <summary>
		/// Stored with the message and used by GetMessageByGuid. The public constructors assign a
		/// new Guid.
		/// </summary>
		public Guid Guid
		{
			get
			{
				return m_guid;
			}
			set
			{
				m_guid = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Thrown by recipient import when the first line is empty, or when a row's column or attribute
	/// count differs from what was declared.
	/// </summary>
	public class InvalidFileFormatException : ApplicationException
	{
		public InvalidFileFormatException() : base("The file being imported is not of a valid format")
		{
		}

		public InvalidFileFormatException(string message) : base(message)
		{
		}
	}

	public class RecipientContainerEnumerator : System.Collections.IEnumerator
	{
		private RecipientContainerCollection m_collection;
		/// <summary>
		/// -1 places the enumerator before the first item, so Current is valid only after MoveNext
		/// has returned true.
		/// </summary>
		private int m_index = -1;

		public RecipientContainerEnumerator(RecipientContainerCollection collection)
		{
			m_collection = collection;
		}

		public void Reset()
		{
			m_index = -1;
		}

		public RecipientContainer Current
		{
			get
			{
				return m_collection[m_index];
			}
		}

		public bool MoveNext()
		{
			// Returns false once the index reaches Count. Each call advances exactly one position.
			m_index++;
			return (m_index < m_collection.Count);
		}

		object System.Collections.IEnumerator.Current
		{
			get
			{
				return Current;
			}
		}
	}
}
