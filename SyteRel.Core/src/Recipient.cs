using System;

namespace SyteRel.Core
{
	/// <summary>
	/// A recipient of a list, with its e-mail address and attribute values.
	/// </summary>
	public class Recipient
	{
		private Guid m_id;
		private string m_email;
		private bool m_isUnsubscribed;
		private Guid m_containerId;
		private AttributeCollection m_attributes;

		public Recipient(Guid id, string email, bool isUnsubscribed, Guid containerId, AttributeCollection attributes)
		{
			m_id = id;
			m_email = email;
			m_isUnsubscribed = isUnsubscribed;
			m_containerId = containerId;
			m_attributes = attributes;
		}

		/// <summary>
		/// Builds a recipient that is not stored yet, as an import reads it.
		/// </summary>
		public Recipient(string email, bool isUnsubscribed, AttributeCollection attributes)
			: this(Guid.Empty, email, isUnsubscribed, Guid.Empty, attributes)
		{
		}

		public Guid ID
		{
			get { return m_id; }
		}

		public string Email
		{
			get { return m_email; }
		}

		public bool IsUnsubscribed
		{
			get { return m_isUnsubscribed; }
		}

		public Guid ContainerId
		{
			get { return m_containerId; }
		}

		public AttributeCollection Attributes
		{
			get { return m_attributes; }
		}
	}

	/// <summary>
	/// A named value of a recipient.
	/// </summary>
	public class Attribute
	{
		private string m_name;
		private string m_value;

		public Attribute(string name, string value)
		{
			m_name = name;
			m_value = value;
		}

		public string Name
		{
			get { return m_name; }
		}

		public string Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// A link of a sent message and how often it was clicked.
	/// </summary>
	public class MessageLink
	{
		private string m_url;
		private int m_numOfClicks;

		public MessageLink(string url, int numOfClicks)
		{
			m_url = url;
			m_numOfClicks = numOfClicks;
		}

		public string Url
		{
			get { return m_url; }
		}

		public int NumOfClicks
		{
			get { return m_numOfClicks; }
		}
	}

	/// <summary>
	/// One click of a recipient on a link of a message.
	/// </summary>
	public class MessageLinkClick
	{
		private string m_email;
		private string m_url;

		public MessageLinkClick(string email, string url)
		{
			m_email = email;
			m_url = url;
		}

		public string Email
		{
			get { return m_email; }
		}

		public string Url
		{
			get { return m_url; }
		}
	}
}
