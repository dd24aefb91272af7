/*
 * Exposes StarCommunity users as newsletter recipients, one container for all users plus one per
 * site listed by the database, with each recipient identified by a GUID kept in the user attribute
 * SyteRelUserGuid. Subscription state is a boolean user attribute whose name is read from a config
 * file, so LoadSettings must run before anything uses m_subscriptionUserAttributeName. Containers
 * are rebuilt from the database on every lookup rather than cached. Users are found through
 * UserQuery searches on the two attributes, scoped to the container's site. Site add and remove
 * events run matching stored procedures so the database stays in step with the community's sites.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;

using StarSuite.Core;
using StarSuite.Core.Data;
using StarSuite.Core.Modules;
using StarSuite.Core.Modules.Security;

using StarCommunity.Core;
using StarCommunity.Core.Modules.Attributes;
using StarCommunity.Core.Modules.Queries;
using StarCommunity.Core.Modules.Security;

using SyteRel.Core;

using IUser = StarCommunity.Core.Modules.Security.IUser;
using CommunityAttribute = StarCommunity.Core.Modules.Attributes.Attribute;
using Attribute = SyteRel.Core.Attribute;
using AttributeCollection = SyteRel.Core.AttributeCollection;

namespace SyteRel.Sources.StarCommunity
{
    public class StarCommunitySource : IRecipientSource
    {
        /// <summary>
        /// Fixed for the class, so every instance reports the same ID and passes it to every
        /// container it builds.
        /// </summary>
        private Guid m_id;
        /// <summary>
        /// Null until LoadSettings finds a settings row; an empty or missing name skips the
        /// attribute setup in the constructor.
        /// </summary>
        private string m_subscriptionUserAttributeName;

        public StarCommunitySource()
        {
            m_id = new Guid("{07A3CA4C-EA15-444F-9569-C8B9916E31A2}");
            
            // Must come before the attribute check below, which needs the configured name.
            LoadSettings();

            if (!string.IsNullOrEmpty(m_subscriptionUserAttributeName))
            {
                bool syteRelUserGuidExists = false;
                bool subscriptionUserAttributeNameExists = false;

                // A single pass over the IUser attributes sets both flags, so each attribute is
                // only created when it is absent.
                foreach (IAttribute attribute in AttributeHandler.GetAttributes(typeof(IUser)))
                {
                    if (attribute.Name == m_subscriptionUserAttributeName)
                        subscriptionUserAttributeNameExists = true;
                    
                    if (attribute.Name == "SyteRelUserGuid")
                        syteRelUserGuidExists = true;
                }

                if (!syteRelUserGuidExists)
                    AttributeHandler.AddAttribute(new CommunityAttribute("SyteRelUserGuid", typeof(IUser), typeof(string), true));

                if (!subscriptionUserAttributeNameExists)
                    AttributeHandler.AddAttribute(new CommunityAttribute(m_subscriptionUserAttributeName, typeof(IUser), typeof(bool), false));
            }
                
            // Every constructed instance adds its own handlers, so each instance runs the site
            // procedures once per event.
            SiteHandler.SiteAdded += new SiteEventHandler(SiteHandler_SiteAdded);
            SiteHandler.SiteRemoved += new SiteEventHandler(SiteHandler_SiteRemoved);
        }

        #region IRecipientSource Members

        public Guid ID
        {
            get { return m_id; }
        }

        public bool SupportsImport
        {
            get { return false; }
        }

        public string Name
        {
            get { return "StarCommunity"; }
        }

        /// <summary>
        /// Always returns null, matching SupportsImport being false.
        /// </summary>
        public RecipientContainer ImportRecipients(string name, RecipientImportDelegate importDelegate, ISite site)
        {
            return null;
        }

        public RecipientContainerCollection GetRecipientContainers(ISite site)
        {
            // Builds the full list and then filters it, so each call reads the database again.
            RecipientContainerCollection allRecipientContainers = GetAllRecipientContainers();
            RecipientContainerCollection ret = new RecipientContainerCollection();
            foreach (RecipientContainer container in allRecipientContainers)
            {
                // Site matching is by ID, not reference; a null site argument picks only
                // containers whose Site is null, such as the all-users one.
                if (container.Site != null && site != null && container.Site.ID == site.ID)
                    ret.Add(container);

                if (container.Site == null && site == null)
                    ret.Add(container);
            }
            return ret;
        }

        public RecipientContainerCollection GetRecipientContainers()
        {
            return GetRecipientContainers(null);
        }

        /// <summary>
        /// Searches containers in database order with one user query each and returns the first
        /// match, so the cost grows with the number of containers and the result is null when no
        /// user holds this GUID.
        /// </summary>
        public Recipient GetRecipient(Guid guid)
        {
            RecipientContainerCollection allRecipientContainers = GetAllRecipientContainers();

            foreach (RecipientContainer container in allRecipientContainers)
            {
                UserQuery uq = new UserQuery();
                StringCriterion sc = new StringCriterion();

                sc.Value = guid.ToString();
                // The GUID is compared as the string form of Guid.ToString(), the same form
                // GetRecipient parses.
                uq["SyteRelUserGuid", container.Site] = sc;

                UserCollection users = StarCommunitySystem.CurrentContext.DefaultSecurity.GetQueryResult(uq);
                if (users.Count > 0)
                {
                    IUser user = (IUser)users[0];
                    return GetRecipient(user, container);
                }
            }
            return null;
        }

        public RecipientCollection GetRecipients(RecipientContainer container)
        {
            // A transaction is only opened, committed or rolled back here when the caller has
            // none, so a caller's own transaction stays under that caller's control.
            bool hasTransaction = DatabaseHandler.InTransaction;

            if (!hasTransaction)
                DatabaseHandler.BeginTransaction();

            try
            {
                // Runs before the user query and inside the same transaction; the site ID is
                // passed for site containers and null otherwise.
                DatabaseHandler.ExecuteNonQuery(
                    true,
                    "spSyteRelUpdateStarCommunityUserGuids",
                    (container.Site != null) ? (object)container.Site.ID : null,
                    m_subscriptionUserAttributeName);

                UserQuery uq = new UserQuery();
                BooleanCriterion subscriptionCriterion = new BooleanCriterion();

                subscriptionCriterion.Value = true;
                // Only users whose subscription attribute is true for the container's site are
                // returned, so unsubscribed users never appear in this list.
                uq[m_subscriptionUserAttributeName, container.Site] = subscriptionCriterion;

                UserCollection users = StarCommunitySystem.CurrentContext.DefaultSecurity.GetQueryResult(uq);

                RecipientCollection recipients = new RecipientCollection();
                foreach (IUser user in users)
                {
                    Recipient recipient = GetRecipient(user, container);
                    // Users with no SyteRelUserGuid value come back as null and are left out of
                    // the list.
                    if (recipient != null)
                        recipients.Add(recipient);
                }

                if (!hasTransaction)
                    DatabaseHandler.Commit();

                return recipients;
            }
            catch (Exception)
            {
                if (!hasTransaction)
                    DatabaseHandler.Rollback();

                // Rethrows after rollback so the caller still sees the original failure.
                throw;
            }
        }

        public void UnsubcribeRecipient(Recipient recipient, bool isUnsubscribed)
        {
            // No null check follows, so an unknown ContainerId makes container null and the next
            // access throws.
            RecipientContainer container = GetRecipientContainer(recipient.ContainerId);

            UserQuery uq = new UserQuery();
            StringCriterion sc = new StringCriterion();

            sc.Value = recipient.ID.ToString();
            uq["SyteRelUserGuid", container.Site] = sc;

            UserCollection users = StarCommunitySystem.CurrentContext.DefaultSecurity.GetQueryResult(uq);

            if (users.Count > 0)
            {
                IUser user = (IUser)users[0];

                // The stored flag means subscribed, so it is the inverse of isUnsubscribed: true
                // here stores false.
                if (isUnsubscribed)
                    user.SetAttributeValue<bool>(m_subscriptionUserAttributeName, container.Site, false);
                else
                    user.SetAttributeValue<bool>(m_subscriptionUserAttributeName, container.Site, true);

                // The attribute change is only persisted by this UpdateUser call; nothing happens
                // when no user holds the recipient's GUID.
                StarCommunitySystem.CurrentContext.DefaultSecurity.UpdateUser(user);
            }
        }

        public RecipientContainer GetRecipientContainer(Guid guid)
        {
            RecipientContainerCollection allRecipientContainers = GetAllRecipientContainers();

            foreach (RecipientContainer container in allRecipientContainers)
                if (guid == container.ID)
                    return container;
                
            return null;
        }

        /// <summary>
        /// Plain string equality, so the match is case-sensitive and the first container with that
        /// name wins.
        /// </summary>
        public RecipientContainer GetRecipientContainer(string name)
        {
            RecipientContainerCollection allRecipientContainers = GetAllRecipientContainers();

            foreach (RecipientContainer container in allRecipientContainers)
                if (name == container.Name)
                    return container;
                
            return null;
        }

        public void RemoveRecipientContainer(Guid containerId)
        {
        }

        #endregion

        /// <summary>
        /// Column 0 is the site ID, with null meaning the all-users row; column 1 is the container
        /// GUID.
        /// </summary>
        private RecipientContainerCollection GetAllRecipientContainers()
        {
            using (DbDataReader reader = DatabaseHandler.GetReader("spSyteRelGetStarCommunitySites"))
            {
                RecipientContainerCollection ret = new RecipientContainerCollection();

                while (reader.Read())
                {
                    int siteId;
                    int numberOfRecipients;
                    string containerName;

                    if (reader.IsDBNull(0))
                    {
                        // The all-users container gets siteId -1 and counts subscribers with no
                        // site scope.
                        siteId = -1;
                        numberOfRecipients = GetRecipientCountBySite(null);
                        containerName = "All users";
                    }
                    else
                    {
                        siteId = reader.GetInt32(0);

                        Site site = SiteHandler.GetSite(siteId);
                        // Sites that no longer exist, or for which a new user object has no
                        // subscription attribute, are skipped and produce no container.
                        if (site == null || ((IUser)StarCommunitySystem.CurrentContext.DefaultSecurity.NewUser).GetAttribute(m_subscriptionUserAttributeName, site) == null)
                            continue;

                        numberOfRecipients = GetRecipientCountBySite(site);
                        containerName = "All users on " + site.Name;
                    }
                    // DateTime.Now is taken at read time, so the timestamp changes on every call.
                    ret.Add(new RecipientContainer(reader.GetGuid(1), containerName, numberOfRecipients, m_id, DateTime.Now, siteId));
                }
                return ret;
            }
        }
        
        /// <summary>
        /// Returns null when the user has no SyteRelUserGuid value; a value that is not in GUID
        /// format makes the Guid constructor throw.
        /// </summary>
        private Recipient GetRecipient(IUser user, RecipientContainer container)
        {
            AttributeCollection recipientAttributes = new AttributeCollection();

            recipientAttributes.Add(new Attribute("First name", user.GivenName));
            recipientAttributes.Add(new Attribute("Last name", user.SurName));

            // The unsubscribed flag is the negation of the stored subscription value for the
            // container's site.
            bool isUnsubscribed = !user.GetAttributeValue<bool>(m_subscriptionUserAttributeName, container.Site);

            string recipientGuidString = user.GetAttributeValue<string>("SyteRelUserGuid", container.Site);
            if (recipientGuidString != null)
            {
                return new Recipient(new Guid(recipientGuidString), user.EMail, isUnsubscribed, container.ID, recipientAttributes);
            }
            else return null;
        }

        private int GetRecipientCountBySite(Site site)
        {
            UserQuery uq = new UserQuery();
            BooleanCriterion subscriptionCriterion = new BooleanCriterion();

            subscriptionCriterion.Value = true;
            uq[m_subscriptionUserAttributeName, site] = subscriptionCriterion;

            int totalRowCount = 0;
            // Requests a single-row result and uses only the total row count returned through the
            // ref argument, so the count stays cheap however many users match.
            StarCommunitySystem.CurrentContext.DefaultSecurity.GetQueryResult(uq, 1, 1, ref totalRowCount);
            return totalRowCount;
        }

        /// <summary>
        /// Reads the config file from the application base directory and uses only the first row;
        /// with no rows the field keeps its current value.
        /// </summary>
        public void LoadSettings()
        {
            SettingsData settingsData = new SettingsData();

            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torletia\\SyteRel\\SyteRelStarCommunitySource.config");
            settingsData.ReadXml(configPath);

            if (settingsData.SyteRelStarCommunitySource.Rows.Count > 0)
            {
                SettingsData.SyteRelStarCommunitySourceRow syteRelStarCommunitySource =
                    (SettingsData.SyteRelStarCommunitySourceRow)settingsData.SyteRelStarCommunitySource.Rows[0];

                m_subscriptionUserAttributeName = syteRelStarCommunitySource.SubscriptionUserAttributeName;
            }
        }

        #region Event handling

        /// <summary>
        /// Uses the same caller-aware transaction pattern as GetRecipients, passing the new site's
        /// ID and the subscription attribute name.
        /// </summary>
        private void SiteHandler_SiteAdded(SiteEventArgs args)
        {
            bool hasTransaction = DatabaseHandler.InTransaction;

            if (!hasTransaction)
                DatabaseHandler.BeginTransaction();

            try
            {
                DatabaseHandler.ExecuteNonQuery("spSyteRelAddStarCommunitySiteSource", args.Site.ID, m_subscriptionUserAttributeName);

                if (!hasTransaction)
                    DatabaseHandler.Commit();
            }
            catch (Exception)
            {
                if (!hasTransaction)
                    DatabaseHandler.Rollback();

                throw;
            }
        }

        /// <summary>
        /// Mirrors SiteHandler_SiteAdded with the remove procedure; a failure rolls back only a
        /// transaction opened here and is rethrown to the event raiser.
        /// </summary>
        private void SiteHandler_SiteRemoved(SiteEventArgs args)
        {
            bool hasTransaction = DatabaseHandler.InTransaction;

            if (!hasTransaction)
                DatabaseHandler.BeginTransaction();

            try
            {
                DatabaseHandler.ExecuteNonQuery("spSyteRelRemoveStarCommunitySiteSource", args.Site.ID, m_subscriptionUserAttributeName);
            
                if (!hasTransaction)
                    DatabaseHandler.Commit();
            }
            catch (Exception)
            {
                if (!hasTransaction)
                    DatabaseHandler.Rollback();

                throw;
            }
        }

        #endregion
    }
}
