/*
 * Defines the schema of SyteRelStarCommunitySource.config as a DataSet with one table of one
 * string column, whose rows come out as SyteRelStarCommunitySourceRow through the table's row-type
 * overrides.
 */
using System;
using System.Data;

namespace SyteRel.Sources.StarCommunity
{
	/// <summary>
	/// The typed data set of SyteRelStarCommunitySource.config: a SyteRelStarCommunitySource row
	/// naming the user attribute that marks a subscribed user.
	/// </summary>
	[Serializable]
	public class SettingsData : DataSet
	{
		private SyteRelStarCommunitySourceDataTable m_syteRelStarCommunitySource = new SyteRelStarCommunitySourceDataTable();

		public SettingsData()
		{
			DataSetName = "SettingsData";
			Tables.Add(m_syteRelStarCommunitySource);
		}

		public SyteRelStarCommunitySourceDataTable SyteRelStarCommunitySource
		{
			get { return m_syteRelStarCommunitySource; }
		}

		public class SyteRelStarCommunitySourceDataTable : DataTable
		{
			public SyteRelStarCommunitySourceDataTable() : base("SyteRelStarCommunitySource")
			{
				Columns.Add("SubscriptionUserAttributeName", typeof(string));
			}

			protected override Type GetRowType()
			{
				return typeof(SyteRelStarCommunitySourceRow);
			}

			/// <summary>
			/// Works with GetRowType: new rows of this table, including rows read from XML, are
			/// built here, so they are SyteRelStarCommunitySourceRow and can be cast to it.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new SyteRelStarCommunitySourceRow(builder);
			}
		}

		public class SyteRelStarCommunitySourceRow : DataRow
		{
			internal SyteRelStarCommunitySourceRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// An unset value is DBNull, and the cast then throws InvalidCastException.
			/// </summary>
			public string SubscriptionUserAttributeName { get { return (string)this["SubscriptionUserAttributeName"]; } }
		}
	}
}
