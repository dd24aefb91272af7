/*
 * Defines the schema of the settings file as a DataSet that ReadXml can load. It holds a Wizard
 * table of two boolean attributes and a nesting of InstallerPackage, Steps and Step tables, whose
 * rows come out as the typed row classes below. Each table gets a hidden auto-increment id column,
 * and each child table gets a hidden column for its parent's id. A nested relation named
 * parent_child joins them, and the row classes use it to walk from a package down to its steps.
 */
using System;
using System.Data;

namespace Torletia.Install.Wizard.Configuration
{
	/// <summary>
	/// The settings file's data: the wizard's options, and the installer packages with their
	/// closers and the steps each adds.
	/// </summary>
	public class SettingsData : DataSet
	{
		private DataTable m_wizard;
		private DataTable m_installerPackage;

		public SettingsData()
		{
			DataSetName = "SettingsData";
			// AddTable makes string columns, so the two Wizard options are retyped to bool here,
			// while the table is still empty, and their attribute text is read as Booleans.
			m_wizard = AddTable(new DataTable("Wizard"), null, "SkipDefaultSteps", "SkipLicenseStep");
			m_wizard.Columns["SkipDefaultSteps"].DataType = typeof(bool);
			m_wizard.Columns["SkipLicenseStep"].DataType = typeof(bool);
			m_installerPackage = AddTable(new RowTable("InstallerPackage", typeof(InstallerPackageRow)), null, "Name", "CloserClassName", "CloserAssemblyName");
			// Tables are added parent first, because AddTable looks up the parent's id column,
			// such as InstallerPackage_Id, to build the relation.
			DataTable steps = AddTable(new RowTable("Steps", typeof(StepsRow)), m_installerPackage);
			AddTable(new RowTable("Step", typeof(StepRow)), steps, "Name", "ClassName", "AssemblyName");
		}

		/// <summary>The wizard's options, in one row.</summary>
		public DataTable Wizard
		{
			get { return m_wizard; }
		}

		/// <summary>The packages, as InstallerPackageRow rows.</summary>
		public DataTable InstallerPackage
		{
			get { return m_installerPackage; }
		}

		private DataTable AddTable(DataTable table, DataTable parent, params string[] attributes)
		{
			Tables.Add(table);
			foreach (string name in attributes)
				table.Columns.Add(name).ColumnMapping = MappingType.Attribute;
			DataColumn id = table.Columns.Add(table.TableName + "_Id", typeof(int));
			id.AutoIncrement = true;
			id.ColumnMapping = MappingType.Hidden;
			if (parent != null)
			{
				DataColumn parentId = table.Columns.Add(parent.TableName + "_Id", typeof(int));
				parentId.ColumnMapping = MappingType.Hidden;
				// Gives the relation names InstallerPackage_Steps and Steps_Step, which
				// GetStepsRows and GetStepRows pass. Nested reads child elements inside their
				// parent's element.
				Relations.Add(parent.TableName + "_" + table.TableName, parent.Columns[parent.TableName + "_Id"], parentId).Nested = true;
			}
			return table;
		}

		private T[] GetChildRows<T>(DataRow row, string relation) where T : DataRow
		{
			DataRow[] rows = row.GetChildRows(relation);
			T[] typed = new T[rows.Length];
			// CopyTo casts each row to T, which holds because RowTable builds the table's rows as
			// its row type. A row with no children gives an empty array.
			rows.CopyTo(typed, 0);
			return typed;
		}

		/// <summary>
		/// A package: its name and its closer's class.
		/// </summary>
		public class InstallerPackageRow : DataRow
		{
			internal InstallerPackageRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Name
			{
				get { return (string)this["Name"]; }
			}

			public string CloserClassName
			{
				get { return (string)this["CloserClassName"]; }
			}

			public string CloserAssemblyName
			{
				get { return (string)this["CloserAssemblyName"]; }
			}

			public StepsRow[] GetStepsRows()
			{
				return ((SettingsData)Table.DataSet).GetChildRows<StepsRow>(this, "InstallerPackage_Steps");
			}

			public override string ToString()
			{
				return Name;
			}
		}

		/// <summary>
		/// The steps a package adds to the wizard.
		/// </summary>
		public class StepsRow : DataRow
		{
			internal StepsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public StepRow[] GetStepRows()
			{
				return ((SettingsData)Table.DataSet).GetChildRows<StepRow>(this, "Steps_Step");
			}
		}

		/// <summary>
		/// A step: the name it is added under and its class.
		/// </summary>
		public class StepRow : DataRow
		{
			internal StepRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Name
			{
				get { return (string)this["Name"]; }
			}

			public string ClassName
			{
				get { return (string)this["ClassName"]; }
			}

			public string AssemblyName
			{
				get { return (string)this["AssemblyName"]; }
			}
		}

		private class RowTable : DataTable
		{
			private Type m_rowType;

			public RowTable(string name, Type rowType) : base(name)
			{
				m_rowType = rowType;
			}

			protected override Type GetRowType()
			{
				return m_rowType;
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				// The row constructors are internal, so the instance is made with NonPublic
				// binding, and the row type needs a constructor that takes one DataRowBuilder.
				return (DataRow)Activator.CreateInstance(m_rowType, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { builder }, null);
			}
		}
	}
}
