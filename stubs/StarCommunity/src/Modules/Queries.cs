// Stand-in of the StarCommunity platform's user queries: criteria on users' attribute values,
// each on one site (null for none).
using System;
using System.Collections.Generic;
using System.Globalization;
using StarSuite.Core;

namespace StarCommunity.Core.Modules.Queries
{
	public abstract class CriterionBase
	{
		/// <summary>
		/// The value as an attribute value is stored.
		/// </summary>
		internal abstract string StoredValue { get; }
	}

	public class StringCriterion : CriterionBase
	{
		public string Value { get; set; }

		internal override string StoredValue
		{
			get { return Value; }
		}
	}

	public class BooleanCriterion : CriterionBase
	{
		public bool Value { get; set; }

		internal override string StoredValue
		{
			get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
		}
	}

	/// <summary>
	/// Users whose attribute values on the given sites match every criterion set.
	/// </summary>
	public class UserQuery
	{
		private readonly Dictionary<Tuple<string, object>, CriterionBase> m_criteria = new Dictionary<Tuple<string, object>, CriterionBase>();

		public CriterionBase this[string attributeName, Site site]
		{
			set { m_criteria[Tuple.Create(attributeName, Sql.SiteID(site))] = value; }
		}

		internal IEnumerable<KeyValuePair<Tuple<string, object>, CriterionBase>> Criteria
		{
			get { return m_criteria; }
		}
	}
}
