/*
 * Defines the schema of SyteRel.config as a DataSet with three nested tables, SyteRel over
 * BrokerPublicKey over RSAKeyValue, so reading the file fills typed rows. Nest links each pair of
 * tables through a hidden auto-increment int key. The row classes then follow those relations by
 * name, from the settings row down to each key's modulus and exponent.
 */
using System;
using System.Data;

namespace SyteRel.Core
{
	/// <summary>
	/// The typed data set of SyteRel.config: a SyteRel row of settings, holding the broker's public
	/// keys, each holding its RSA key value.
	/// </summary>
	[Serializable]
	public class SettingsData : DataSet
	{
		private SyteRelDataTable m_syteRel = new SyteRelDataTable();

		public SettingsData()
		{
			DataSetName = "SettingsData";
			DataTable brokerPublicKey = new DataTable("BrokerPublicKey");
			DataTable rsaKeyValue = new RSAKeyValueDataTable();
			// The tables are added to the data set before Nest runs, because a relation can only
			// join tables of the same data set.
			Tables.Add(m_syteRel);
			Tables.Add(brokerPublicKey);
			Tables.Add(rsaKeyValue);
			// Each Nest call names its relation parent_child, which gives SyteRel_BrokerPublicKey
			// and BrokerPublicKey_RSAKeyValue, the names the row classes below pass to
			// GetChildRows.
			Nest(m_syteRel, "SyteRel_Id", brokerPublicKey);
			Nest(brokerPublicKey, "BrokerPublicKey_Id", rsaKeyValue);
		}

		private void Nest(DataTable parent, string key, DataTable child)
		{
			DataColumn parentKey = parent.Columns.Add(key, typeof(int));
			// The parent key numbers its own rows (0, 1, 2 and so on, by the default seed and
			// step). Hidden mapping keeps both key columns out of the XML, so the nesting alone
			// ties a child to its parent.
			parentKey.AutoIncrement = true;
			parentKey.ColumnMapping = MappingType.Hidden;
			DataColumn childKey = child.Columns.Add(key, typeof(int));
			childKey.ColumnMapping = MappingType.Hidden;
			Relations.Add(parent.TableName + "_" + child.TableName, parentKey, childKey).Nested = true;
		}

		public SyteRelDataTable SyteRel
		{
			get { return m_syteRel; }
		}

		public class SyteRelDataTable : DataTable
		{
			public SyteRelDataTable() : base("SyteRel")
			{
				foreach (string column in new string[] { "BrokerAddress", "DefaultFromAddress", "DefaultFromName",
					"GoMailURL", "GoMailImageURL", "SyteRelFromAddress", "MailServer", "Encoding", "BrokerIP" })
					Columns.Add(column, typeof(string));
			}

			protected override Type GetRowType()
			{
				return typeof(SyteRelRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new SyteRelRow(builder);
			}
		}

		public class RSAKeyValueDataTable : DataTable
		{
			public RSAKeyValueDataTable() : base("RSAKeyValue")
			{
				Columns.Add("Modulus", typeof(string));
				Columns.Add("Exponent", typeof(string));
			}

			protected override Type GetRowType()
			{
				return typeof(RSAKeyValueRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new RSAKeyValueRow(builder);
			}
		}

		public class SyteRelRow : DataRow
		{
			internal SyteRelRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// A value missing from the file is DBNull, and this cast then throws
			/// InvalidCastException.
			/// </summary>
			public string BrokerAddress { get { return (string)this["BrokerAddress"]; } }
			public string DefaultFromAddress { get { return (string)this["DefaultFromAddress"]; } }
			public string DefaultFromName { get { return (string)this["DefaultFromName"]; } }
			public string GoMailURL { get { return (string)this["GoMailURL"]; } }
			public string GoMailImageURL { get { return (string)this["GoMailImageURL"]; } }
			public string SyteRelFromAddress { get { return (string)this["SyteRelFromAddress"]; } }
			public string MailServer { get { return (string)this["MailServer"]; } }
			public string Encoding { get { return (string)this["Encoding"]; } }
			public string BrokerIP { get { return (string)this["BrokerIP"]; } }

			public BrokerPublicKeyRow[] GetBrokerPublicKeyRows()
			{
				// BrokerPublicKey is a plain DataTable, so its rows are wrapped here rather than
				// cast.
				return Array.ConvertAll(GetChildRows("SyteRel_BrokerPublicKey"), row => new BrokerPublicKeyRow(row));
			}
		}

		/// <summary>
		/// A broker key element; its RSA key value is the nested RSAKeyValue row.
		/// </summary>
		public class BrokerPublicKeyRow
		{
			private DataRow m_row;

			internal BrokerPublicKeyRow(DataRow row)
			{
				m_row = row;
			}

			public RSAKeyValueRow[] GetRSAKeyValueRows()
			{
				// The cast holds because RSAKeyValueDataTable builds its rows as RSAKeyValueRow
				// through NewRowFromBuilder.
				return Array.ConvertAll(m_row.GetChildRows("BrokerPublicKey_RSAKeyValue"), row => (RSAKeyValueRow)row);
			}
		}

		public class RSAKeyValueRow : DataRow
		{
			internal RSAKeyValueRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Modulus { get { return (string)this["Modulus"]; } }
			public string Exponent { get { return (string)this["Exponent"]; } }
		}
	}
}
