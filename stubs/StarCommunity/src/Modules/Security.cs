// Stand-in of the StarCommunity platform's users, in the table tblStarCommunityUser, with their
// attribute values per site in tblStarCommunityAttributeValue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using StarSuite.Core;
using StarCommunity.Core.Modules.Attributes;
using StarCommunity.Core.Modules.Queries;

namespace StarCommunity.Core.Modules.Security
{
	public interface IUser
	{
		string GivenName { get; }
		string SurName { get; }
		string EMail { get; }
		T GetAttributeValue<T>(string attributeName, Site site);
		void SetAttributeValue<T>(string attributeName, Site site, T value);
		IAttribute GetAttribute(string attributeName, Site site);
	}

	/// <summary>
	/// A user; attribute values set on it are stored by SecurityHandler.UpdateUser.
	/// </summary>
	public class User : IUser
	{
		private int m_id;
		private readonly Dictionary<Tuple<string, object>, object> m_changedValues = new Dictionary<Tuple<string, object>, object>();

		internal User(int id, string givenName, string surName, string email)
		{
			m_id = id;
			GivenName = givenName;
			SurName = surName;
			EMail = email;
		}

		public int ID
		{
			get { return m_id; }
		}

		public string GivenName { get; set; }
		public string SurName { get; set; }
		public string EMail { get; set; }

		/// <summary>
		/// The value on the site (null for none), or the type's default when the user has none.
		/// </summary>
		public T GetAttributeValue<T>(string attributeName, Site site)
		{
			object value;
			if (!m_changedValues.TryGetValue(Tuple.Create(attributeName, Sql.SiteID(site)), out value))
			{
				using (DbCommand command = Sql.Command("SELECT v.strValue FROM tblStarCommunityAttributeValue v JOIN tblStarCommunityAttribute a ON a.intID = v.intAttributeID"
					+ " WHERE v.intUserID = @p0 AND a.strName = @p1 AND a.strOwnerType = @p2 AND v.intSiteID <=> @p3", m_id, attributeName, typeof(IUser).FullName, Sql.SiteID(site)))
					value = command.ExecuteScalar();
				if (value == null || value == DBNull.Value)
					return default(T);
			}
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public void SetAttributeValue<T>(string attributeName, Site site, T value)
		{
			m_changedValues[Tuple.Create(attributeName, Sql.SiteID(site))] = value;
		}

		/// <summary>
		/// The user attribute of that name, or null; attributes are defined for every site.
		/// </summary>
		public IAttribute GetAttribute(string attributeName, Site site)
		{
			foreach (IAttribute attribute in AttributeHandler.GetAttributes(typeof(IUser)))
				if (attribute.Name == attributeName)
					return attribute;
			return null;
		}

		internal void Save()
		{
			if (m_id == 0)
			{
				using (DbCommand command = Sql.Command("INSERT INTO tblStarCommunityUser (strGivenName, strSurName, strEMail) VALUES (@p0, @p1, @p2); SELECT LAST_INSERT_ID();", GivenName, SurName, EMail))
					m_id = Convert.ToInt32(command.ExecuteScalar());
			}
			else
			{
				using (DbCommand command = Sql.Command("UPDATE tblStarCommunityUser SET strGivenName = @p0, strSurName = @p1, strEMail = @p2 WHERE intID = @p3", GivenName, SurName, EMail, m_id))
					command.ExecuteNonQuery();
			}

			foreach (KeyValuePair<Tuple<string, object>, object> change in m_changedValues)
			{
				using (DbCommand command = Sql.Command("DELETE v FROM tblStarCommunityAttributeValue v JOIN tblStarCommunityAttribute a ON a.intID = v.intAttributeID"
					+ " WHERE v.intUserID = @p0 AND a.strName = @p1 AND a.strOwnerType = @p2 AND v.intSiteID <=> @p3;"
					+ " INSERT INTO tblStarCommunityAttributeValue (intAttributeID, intUserID, intSiteID, strValue)"
					+ " SELECT intID, @p0, @p3, @p4 FROM tblStarCommunityAttribute WHERE strName = @p1 AND strOwnerType = @p2",
					m_id, change.Key.Item1, typeof(IUser).FullName, change.Key.Item2, Convert.ToString(change.Value, CultureInfo.InvariantCulture)))
					command.ExecuteNonQuery();
			}
			m_changedValues.Clear();
		}
	}

	public class UserCollection : CollectionBase
	{
		public IUser this[int index]
		{
			get { return (IUser)List[index]; }
		}

		internal void Add(IUser user)
		{
			List.Add(user);
		}
	}

	public class SecurityHandler
	{
		/// <summary>
		/// A new user, stored by UpdateUser.
		/// </summary>
		public IUser NewUser
		{
			get { return new User(0, null, null, null); }
		}

		public void UpdateUser(IUser user)
		{
			((User)user).Save();
		}

		public UserCollection GetQueryResult(UserQuery query)
		{
			int totalItems = 0;
			return GetQueryResult(query, 0, 0, ref totalItems);
		}

		/// <summary>
		/// The page (from 1) of the users that match, in the order they were added; a page size of 0
		/// gives them all. totalItems is set to the number of users that match.
		/// </summary>
		public UserCollection GetQueryResult(UserQuery query, int page, int pageSize, ref int totalItems)
		{
			ArrayList args = new ArrayList();
			StringBuilder from = new StringBuilder(" FROM tblStarCommunityUser u");
			foreach (KeyValuePair<Tuple<string, object>, CriterionBase> criterion in query.Criteria)
			{
				from.Append(args.Count == 0 ? " WHERE" : " AND").Append(" EXISTS (SELECT 1 FROM tblStarCommunityAttributeValue v")
					.Append(" JOIN tblStarCommunityAttribute a ON a.intID = v.intAttributeID WHERE v.intUserID = u.intID")
					.AppendFormat(" AND a.strOwnerType = @p{0} AND a.strName = @p{1} AND v.intSiteID <=> @p{2} AND v.strValue = @p{3})", args.Count, args.Count + 1, args.Count + 2, args.Count + 3);
				args.AddRange(new object[] { typeof(IUser).FullName, criterion.Key.Item1, criterion.Key.Item2, criterion.Value.StoredValue });
			}

			using (DbCommand command = Sql.Command("SELECT COUNT(*)" + from, args.ToArray()))
				totalItems = Convert.ToInt32(command.ExecuteScalar());

			string limit = "";
			if (pageSize > 0)
			{
				limit = string.Format(" LIMIT @p{0} OFFSET @p{1}", args.Count, args.Count + 1);
				args.AddRange(new object[] { pageSize, (page - 1) * pageSize });
			}

			UserCollection users = new UserCollection();
			using (DbCommand command = Sql.Command("SELECT u.intID, u.strGivenName, u.strSurName, u.strEMail" + from + " ORDER BY u.intID" + limit, args.ToArray()))
			using (DbDataReader reader = command.ExecuteReader())
				while (reader.Read())
					users.Add(new User(reader.GetInt32(0), Text(reader, 1), Text(reader, 2), Text(reader, 3)));
			return users;
		}

		private static string Text(DbDataReader reader, int i)
		{
			return reader.IsDBNull(i) ? null : reader.GetString(i);
		}
	}
}
