/*
 * Holds a fixed snapshot of a named recipient group: its id, name, recipient count, creation date,
 * and the ids of its recipient source and site. Only ids are stored. The source and site are
 * looked up again on every read, through SyteRelModule and the site handler. GetRecipients hands
 * the work to that looked-up source and passes the container itself.
 */
using System;
using StarSuite.Core.Modules;

namespace SyteRel.Core
{
    public class RecipientContainer
    {
        private Guid m_id;
        private string m_name;
        private int m_numOfRecipients;
        private Guid m_sourceId;
        private DateTime m_createDate;
        private int m_siteId;

        public RecipientContainer(Guid id, string name, int numOfRecipients, Guid sourceId, DateTime createDate, int siteId)
        {
            m_id = id;
            m_name = name;
            m_numOfRecipients = numOfRecipients;
            m_sourceId = sourceId;
            m_createDate = createDate;
            m_siteId = siteId;
        }

        /// <summary>
        /// Builds a container that has not been saved yet: empty Guid, zero recipients and
        /// DateTime.MinValue. A null site is stored as site id -1. The source must not be null,
        /// because source.ID is read.
        /// </summary>
        public RecipientContainer(string name, IRecipientSource source, ISite site)
            : this(Guid.Empty, name, 0, source.ID, DateTime.MinValue, (site != null ? site.ID : -1))
        { }

        public RecipientContainer(string name, IRecipientSource source)
            : this(name, source, null)
        { }

        public Guid ID
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public int NumOfRecipients
        {
            get { return m_numOfRecipients; }
        }

        public IRecipientSource Source
        {
            // Scans the sources loaded at application start on each call. It gives null if no
            // loaded source has this id, and then GetRecipients throws NullReferenceException.
            get { return SyteRelModule.GetRecipientSource(m_sourceId); }
        }

        public DateTime CreateDate
        {
            get { return m_createDate; }
        }

        public StarSuite.Core.Site Site
        {
            get { return StarSuite.Core.SiteHandler.GetSite(m_siteId); }
        }

        public RecipientCollection GetRecipients()
        {
            return this.Source.GetRecipients(this);
        }
    }
}
