/*
 * Typed wrappers over CollectionBase: each Add stores its item in the inner list and returns the
 * index it got, and the indexers cast stored items back to the item type.
 */
using System;
using System.Collections;

namespace SyteRel.Core
{
	public class AttributeCollection : CollectionBase
	{
		public int Add(Attribute attribute)
		{
			// List.Add goes through CollectionBase's validation, which by default refuses null,
			// and returns the zero-based position, so the first item added gets 0.
			return List.Add(attribute);
		}
	}

	public class RecipientCollection : CollectionBase
	{
		public Recipient this[int index]
		{
			get { return (Recipient)List[index]; }
		}

		public int Add(Recipient recipient)
		{
			return List.Add(recipient);
		}
	}

	public class RecipientContainerCollection : CollectionBase
	{
		public RecipientContainer this[int index]
		{
			get { return (RecipientContainer)List[index]; }
		}

		public int Add(RecipientContainer container)
		{
			return List.Add(container);
		}

		/// <summary>
		/// Declared with new, so a foreach over a variable of this type uses this enumerator, while
		/// code holding the collection as IEnumerable still gets CollectionBase's own enumerator.
		/// </summary>
		public new RecipientContainerEnumerator GetEnumerator()
		{
			return new RecipientContainerEnumerator(this);
		}
	}

	public class RecipientSourceCollection : CollectionBase
	{
		public int Add(IRecipientSource source)
		{
			return List.Add(source);
		}
	}

	public class MessageCollection : CollectionBase
	{
		public int Add(Message message)
		{
			return List.Add(message);
		}
	}

	public class MessageLinkCollection : CollectionBase
	{
		public int Add(MessageLink link)
		{
			return List.Add(link);
		}
	}

	public class MessageLinkClickCollection : CollectionBase
	{
		public MessageLinkClick this[int index]
		{
			get { return (MessageLinkClick)List[index]; }
		}

		public int Add(MessageLinkClick click)
		{
			return List.Add(click);
		}
	}
}
