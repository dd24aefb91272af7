/*
 * Stores and reads recipient lists in a database by calling stored procedures through
 * DatabaseHandler. An import creates a container, registers attribute names taken from the first
 * record, adds each recipient with its attribute values, and then stores the final count on the
 * container. Every write method opens a transaction only when none is active, so calls made during
 * an import join the import's transaction, and only the outermost caller commits or rolls back.
 * The read methods build containers, recipients and attributes from reader columns by position.
 */
using System;
using StarSuite.Core.Data;
using StarSuite.Core.Modules;
using StarSuite.Core;
using SyteRel.Core;
using System.Collections;
using System.Data.SqlClient;
using System.Data.Common;

namespace SyteRel.Sources.Internal
{
    public class Source : IRecipientSource {
		private string m_name = "Standard";
		/// <summary>
		/// This fixed id is passed to spSyteRelAddRecipientContainer and
		/// spSyteRelGetRecipientContainers, and into every constructed container, so containers are
		/// stored and listed under this source.
		/// </summary>
		private Guid m_id = new Guid("{AA944C1E-E10F-4005-916E-5DE17D764F5D}");

        public Source() { }

        /// <summary>
        /// Always true; this source accepts imports through ImportRecipients.
        /// </summary>
        public bool SupportsImport {
            get { return true; }
        }
        public string Name {
            get { return m_name; }
        }

        public Guid ID {
            get { return m_id; }
        }

        public RecipientContainer ImportRecipients(string name, RecipientImportDelegate importDelegate, ISite site) {
            // Maps each attribute name to the integer id returned by AddAttribute; AddRecipient
            // looks values up here by name.
            Hashtable attributes = new Hashtable();
            // When a caller already holds a transaction, this method neither begins, commits nor
            // rolls back; it leaves that to the caller.
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {
                
                // The container is created first because both attributes and recipients reference
                // its id.
                RecipientContainer rc = AddRecipientContainer(new RecipientContainer(name, this, site));
                
                // The delegate returns one record per call and null when the input is exhausted.
                // If the first call returns null, the container is still created and a count of 0
                // is stored.
                Recipient recipient = importDelegate.Invoke();
                int recipientCount = 0;
                // First record must contain the Attribute/Name pairs
                if (recipient != null) {
                    int index = 0;
                    // Only the first record's names are registered. Later records may use only
                    // these names: an unknown name makes the (int) cast in AddRecipient throw, and
                    // the whole import rolls back.
                    foreach(SyteRel.Core.Attribute attribute in recipient.Attributes) {
                        // A repeated name in the first record is registered once. For example,
                        // names A, B, A give A order 0 and B order 1, because index advances only
                        // on new names.
                        if (!(attributes.Contains(attribute.Name))) {
                            int attId = AddAttribute(attribute.Name, index, rc);
                            attributes.Add(attribute.Name, attId);
                            index++;
                        }
                    }

                // A do-while is used because recipient is known to be non-null here. The count
                // includes the first record.
                do {
                    recipientCount++;
                    AddRecipient(recipient, rc, attributes);
                    recipient = importDelegate.Invoke();
                } while (recipient != null);
            }
               
                // The count is written once, after every record has been added, inside the same
                // transaction.
                UpdateRecipientContainer(rc, recipientCount);
                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
                return rc;
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }


        public RecipientContainerCollection GetRecipientContainers() {
            return GetRecipientContainers(null);
        }
        public RecipientContainerCollection GetRecipientContainers(ISite site) {
            RecipientContainerCollection c = new RecipientContainerCollection();
            // A null site sends a database null for the site parameter. The list is always
            // filtered by this source's ID.
            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetRecipientContainers", new object[] { ID, ((site != null)? (object)site.ID : null)})) {
                while (r.Read()) {
                    c.Add(ConstructRecipientContainer(r));
                }
            }
            return c;
        }

        public RecipientContainer GetRecipientContainer(Guid guid) {
            RecipientContainer result = null;
            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetRecipientContainerByGuid", new object[] { guid})) {
                // Only the first row is used, and the result is null when no row matches.
                if (r.Read()) {
                    result = ConstructRecipientContainer(r);
                }
            }
            return result;
        }

        public RecipientContainer GetRecipientContainer(string name) {
            RecipientContainer result = null;
            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetRecipientContainerByName", new object[] { name})) {
                // Only the first matching row is used if several containers share the name;
                // otherwise the result is null.
                if (r.Read()) {
                    result = ConstructRecipientContainer(r);
                }
            }
            return result;
        }

        public Recipient GetRecipient(Guid guid) {
            Recipient result = null;
            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetRecipient", new object[] { guid})) {
                if (r.Read()) {
                    result = ConstructRecipient(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses two queries for the whole container instead of one attribute query per recipient.
        /// It first groups every attribute row by recipient, then pairs each recipient row with its
        /// group.
        /// </summary>
        public RecipientCollection GetRecipients(RecipientContainer container) {
            Hashtable jointAttributes = new Hashtable();



            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetAttributesByContainer", new object[] {container.ID})) {
                while (r.Read()) {
                    // The last column holds the owning recipient's guid. Columns 0 and 1, name and
                    // value, are read by ConstructAttribute.
                    System.Guid recipient = r.GetGuid(r.FieldCount - 1);

                    AttributeCollection tempAttribCollection = null;

                    if (jointAttributes.Contains(recipient)) {
                        tempAttribCollection = (AttributeCollection)jointAttributes[recipient];
                    }
                    else {
                        tempAttribCollection = new AttributeCollection();
                        jointAttributes[recipient] = tempAttribCollection;
                    }
                    tempAttribCollection.Add(ConstructAttribute(r));
                }
            }

            RecipientCollection c = new RecipientCollection();

            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetRecipientsByContainer", new object[] { container.ID })) {
                while (r.Read()) {
                    Guid recipientGuid = r.GetGuid(0);
                    AttributeCollection attColl = (AttributeCollection)jointAttributes[recipientGuid];
                    // A recipient with no attribute rows gets an empty collection, not null, so
                    // ConstructRecipient does not run its per-recipient attribute query.
                    if (attColl == null)
                        attColl = new AttributeCollection();
                    c.Add(ConstructRecipient(r, attColl));
                }
            }

            



            return c;
        }

        public void UnsubcribeRecipient(Recipient recipient, bool isUnsubscribed) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                // The flag is passed through as given, so the same call both unsubscribes and
                // resubscribes.
                DatabaseHandler.ExecuteNonQuery(true, "spSyteRelUnsubscribeRecipient", new object[] { recipient.ID, isUnsubscribed });

                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        private int AddAttribute(string name, int order, RecipientContainer rc) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                // The procedure's scalar result is the new attribute id, converted to int. This is
                // the value stored in ImportRecipients' name table.
                int id = Convert.ToInt32(DatabaseHandler.GetScalar(true, "spSyteRelAddAttribute", new object[] { name, order, rc.ID }));

                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
                return id;
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        private void AddRecipient(Recipient recipient, RecipientContainer container, Hashtable attributes) {

            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                // The procedure returns the new recipient's guid, which links each attribute value
                // to this recipient.
                Guid id = (Guid)DatabaseHandler.GetScalar(true, "spSyteRelAddRecipient", new object[] { recipient.Email, recipient.IsUnsubscribed, container.ID});

                foreach (SyteRel.Core.Attribute attribute in recipient.Attributes) {
                    // Each value is stored against the attribute id registered for its name.
                    AddAttributeValue((int)attributes[attribute.Name], attribute.Value, id);
                    
                }
                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        private RecipientContainer AddRecipientContainer(RecipientContainer container) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                // The container's Site may be null, which sends a database null.
                Guid rcGuid = (Guid)DatabaseHandler.GetScalar(true, "spSyteRelAddRecipientContainer", new object[] { container.Name, ID, ((container.Site != null)?(object)container.Site.ID:null) });
                // The new row is read back so the returned object carries fields set by the
                // database, such as the creation time. The read runs inside the same open
                // transaction.
                RecipientContainer rc = GetRecipientContainer(rcGuid);

                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
                return rc;
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        public void RemoveRecipientContainer(Guid containerId) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                DatabaseHandler.ExecuteNonQuery(true, "spSyteRelRemoveRecipientContainer", new object[] { containerId });

                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        private RecipientContainer UpdateRecipientContainer(RecipientContainer container, int recipientCount) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {

                // The container's current name is written together with the count.
                DatabaseHandler.ExecuteNonQuery(true, "spSyteRelUpdateRecipientContainer", new object[] { container.ID, container.Name, recipientCount});
                
                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
            return container;
        }

        private AttributeCollection GetAttributes(Guid recipientId) {
            AttributeCollection result = new AttributeCollection();
            // Runs one query per recipient; it is reached only through ConstructRecipient when no
            // attribute collection is supplied.
            using (DbDataReader r = DatabaseHandler.GetReader("spSyteRelGetAttributesByRecipient", new object[] { recipientId })) {
                while (r.Read()) {
                    result.Add(ConstructAttribute(r));
                }
            }
            return result;
        }

        private void AddAttributeValue(int attributeId, string attributeValue, Guid recipientId) {
            bool nestedTransaction = DatabaseHandler.InTransaction;
            if (!nestedTransaction) {
                DatabaseHandler.BeginTransaction();
            }
            try {
                DatabaseHandler.ExecuteNonQuery(true, "spSyteRelAddAttributeValue", new object[] { attributeId, recipientId, attributeValue});
                if (!nestedTransaction) {
                    DatabaseHandler.Commit();
                }
            }
            catch (Exception) {
                if (!nestedTransaction) {
                    DatabaseHandler.Rollback();
                }
                throw;
            }
        }

        /// <summary>
        /// Used by GetRecipient, so its attributes come from the separate per-recipient query.
        /// </summary>
        private Recipient ConstructRecipient(DbDataReader r) {
            return ConstructRecipient(r, null);
        }

        private Recipient ConstructRecipient(DbDataReader r, AttributeCollection attributes) {
            // Expected columns: 0 id, 1 email, 2 unsubscribed flag, 3 container id.
            Guid id = r.GetGuid(0);
            string email = r.GetString(1);
            bool isUnsubscribed = r.GetBoolean(2);
            Guid containerId = r.GetGuid(3);
            // A null collection means the caller did not preload attributes, so they are fetched
            // now by recipient id.
            if (attributes == null)
                attributes = GetAttributes(id);
            return new Recipient(id, email, isUnsubscribed, containerId, attributes);
        }

        

        /// <summary>
        /// Columns expected: 0 id, 1 name, 2 recipient count, 4 created, 5 site id. Column 3 is
        /// not read. A null site id (no site) becomes -1.
        /// </summary>
        private RecipientContainer ConstructRecipientContainer(DbDataReader r) {
            Guid id = r.GetGuid(0);
            string name = r.GetString(1);
            int recipientCount = r.GetInt32(2);
            DateTime created = r.GetDateTime(4);

            int siteId = -1;
            if (!(r.IsDBNull(5)))
                siteId = r.GetInt32(5);
            // The container is given this source's ID as its owner, whatever the row contains.
            return new RecipientContainer(id, name, recipientCount, ID, created, siteId);
        }

        private SyteRel.Core.Attribute ConstructAttribute(DbDataReader r) {
            // Column 0 is the attribute name and column 1 its value. GetString throws on a
            // database null in either column.
            string name = r.GetString(0);
            string value = r.GetString(1);

            return new SyteRel.Core.Attribute(name, value);
        }

        
    }

}
