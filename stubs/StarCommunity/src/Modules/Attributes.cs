// Stand-in of the StarCommunity platform's attributes: named values that a type of object (such
// as IUser) can hold, defined once for all sites, in the table tblStarCommunityAttribute.
using System;
using System.Collections;
using System.Data.Common;

namespace StarCommunity.Core.Modules.Attributes
{
	public interface IAttribute
	{
		string Name { get; }
	}

	public class Attribute : IAttribute
	{
		private string m_name;
		private Type m_attributeOwner;
		private Type m_attributeType;
		private bool m_unique;

		public Attribute(string name, Type attributeOwner, Type attributeType, bool unique)
		{
			m_name = name;
			m_attributeOwner = attributeOwner;
			m_attributeType = attributeType;
			m_unique = unique;
		}

		public string Name
		{
			get { return m_name; }
		}

		internal Type AttributeOwner
		{
			get { return m_attributeOwner; }
		}

		internal Type AttributeType
		{
			get { return m_attributeType; }
		}

		internal bool Unique
		{
			get { return m_unique; }
		}
	}

	public static class AttributeHandler
	{
		/// <summary>
		/// The attributes defined for the type, by name.
		/// </summary>
		public static IList GetAttributes(Type attributeOwner)
		{
			ArrayList attributes = new ArrayList();
			using (DbCommand command = Sql.Command("SELECT strName, strValueType, blnUnique FROM tblStarCommunityAttribute WHERE strOwnerType = @p0 ORDER BY strName", attributeOwner.FullName))
			using (DbDataReader reader = command.ExecuteReader())
				while (reader.Read())
					attributes.Add(new Attribute(reader.GetString(0), attributeOwner, Type.GetType(reader.GetString(1)), reader.GetBoolean(2)));
			return attributes;
		}

		public static void AddAttribute(Attribute attribute)
		{
			using (DbCommand command = Sql.Command("INSERT INTO tblStarCommunityAttribute (strName, strOwnerType, strValueType, blnUnique) VALUES (@p0, @p1, @p2, @p3)",
				attribute.Name, attribute.AttributeOwner.FullName, attribute.AttributeType.FullName, attribute.Unique))
				command.ExecuteNonQuery();
		}
	}
}
