using System;
using StarSuite.Core.Modules;

namespace SyteRel.Core
{
	/// <summary>
	/// Hands out the next recipient of an import; null ends the import.
	/// </summary>
	public delegate Recipient RecipientImportDelegate();

	/// <summary>
	/// A source of recipient lists. SyteRelModule creates every implementation it finds at start.
	/// </summary>
	public interface IRecipientSource
	{
		string Name { get; }
		Guid ID { get; }
		bool SupportsImport { get; }
		RecipientContainer ImportRecipients(string name, RecipientImportDelegate importDelegate, ISite site);
		RecipientContainerCollection GetRecipientContainers();
		RecipientContainerCollection GetRecipientContainers(ISite site);
		RecipientContainer GetRecipientContainer(Guid id);
		RecipientContainer GetRecipientContainer(string name);
		Recipient GetRecipient(Guid id);
		RecipientCollection GetRecipients(RecipientContainer container);
		void UnsubcribeRecipient(Recipient recipient, bool isUnsubscribed);
		void RemoveRecipientContainer(Guid containerId);
	}
}
