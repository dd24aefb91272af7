// Stand-in of the StarSuite host's sites: kept in the stand-in's table tblStarSuiteSite.
using System;
using System.Collections;
using MySqlConnector;
using StarSuite.Core.Data;
using StarSuite.Core.Modules;

namespace StarSuite.Core
{
	public class Site : ISite
	{
		private int m_id;
		private string m_name;

		public Site(int id, string name)
		{
			m_id = id;
			m_name = name;
		}

		public int ID
		{
			get { return m_id; }
		}

		public string Name
		{
			get { return m_name; }
		}
	}

	public class SiteEventArgs : EventArgs
	{
		private Site m_site;

		public SiteEventArgs(Site site)
		{
			m_site = site;
		}

		public Site Site
		{
			get { return m_site; }
		}
	}

	public delegate void SiteEventHandler(SiteEventArgs args);

	public static class SiteHandler
	{
		public static event SiteEventHandler SiteAdded;
		public static event SiteEventHandler SiteRemoved;

		/// <summary>
		/// The site with this id, or null (-1 and unknown ids).
		/// </summary>
		public static Site GetSite(int id)
		{
			foreach (Site site in GetSiteList())
				if (site.ID == id)
					return site;
			return null;
		}

		public static IList GetSiteList()
		{
			ArrayList sites = new ArrayList();
			using (MySqlConnection connection = DatabaseHandler.OpenConnection())
			using (MySqlCommand command = new MySqlCommand("SELECT intID, strName FROM tblStarSuiteSite ORDER BY intID", connection))
			using (MySqlDataReader reader = command.ExecuteReader())
				while (reader.Read())
					sites.Add(new Site(reader.GetInt32(0), reader.GetString(1)));
			return sites;
		}

		/// <summary>
		/// The host's own call: adds a site and raises SiteAdded.
		/// </summary>
		public static Site AddSite(string name)
		{
			Site site;
			using (MySqlConnection connection = DatabaseHandler.OpenConnection())
			using (MySqlCommand command = new MySqlCommand("INSERT INTO tblStarSuiteSite (strName) VALUES (@name); SELECT LAST_INSERT_ID();", connection))
			{
				command.Parameters.AddWithValue("@name", name);
				site = new Site(Convert.ToInt32(command.ExecuteScalar()), name);
			}
			if (SiteAdded != null)
				SiteAdded(new SiteEventArgs(site));
			return site;
		}

		/// <summary>
		/// The host's own call: removes a site and raises SiteRemoved.
		/// </summary>
		public static void RemoveSite(Site site)
		{
			using (MySqlConnection connection = DatabaseHandler.OpenConnection())
			using (MySqlCommand command = new MySqlCommand("DELETE FROM tblStarSuiteSite WHERE intID = @id", connection))
			{
				command.Parameters.AddWithValue("@id", site.ID);
				command.ExecuteNonQuery();
			}
			if (SiteRemoved != null)
				SiteRemoved(new SiteEventArgs(site));
		}
	}
}
