// Stand-in of the StarSuite host's database access: stored procedures and SQL text on MariaDB
// through MySqlConnector, one connection and transaction per thread. The connection string is
// the "StarSuite" entry of the application's configuration file.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using MySqlConnector;

namespace StarSuite.Core.Data
{
	public static class DatabaseHandler
	{
		[ThreadStatic]
		private static MySqlConnection m_connection;
		[ThreadStatic]
		private static MySqlTransaction m_transaction;

		public static bool InTransaction
		{
			get { return m_transaction != null; }
		}

		internal static MySqlConnection OpenConnection()
		{
			MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["StarSuite"].ConnectionString);
			connection.Open();
			return connection;
		}

		public static void BeginTransaction()
		{
			m_connection = OpenConnection();
			m_transaction = m_connection.BeginTransaction();
		}

		public static void Commit()
		{
			m_transaction.Commit();
			EndTransaction();
		}

		public static void Rollback()
		{
			if (m_transaction != null)
				m_transaction.Rollback();
			EndTransaction();
		}

		private static void EndTransaction()
		{
			m_connection.Dispose();
			m_connection = null;
			m_transaction = null;
		}

		public static DbCommand GetCommand(bool storedProcedure, string commandText, CommandType commandType)
		{
			return new HandlerCommand(commandText);
		}

		public static DbDataReader GetReader(string procedure, params object[] args)
		{
			return ProcedureCommand(procedure, args).ExecuteReader();
		}

		public static object GetScalar(bool storedProcedure, string procedure, params object[] args)
		{
			using (DbCommand command = ProcedureCommand(procedure, args))
				return command.ExecuteScalar();
		}

		public static int ExecuteNonQuery(bool storedProcedure, string procedure, params object[] args)
		{
			using (DbCommand command = ProcedureCommand(procedure, args))
				return command.ExecuteNonQuery();
		}

		public static int ExecuteNonQuery(string procedure, params object[] args)
		{
			return ExecuteNonQuery(true, procedure, args);
		}

		private static HandlerCommand ProcedureCommand(string procedure, object[] args)
		{
			StringBuilder sql = new StringBuilder("CALL ").Append(procedure).Append('(');
			HandlerCommand command = new HandlerCommand(null);
			for (int i = 0; args != null && i < args.Length; i++)
			{
				sql.Append(i > 0 ? ", @p" : "@p").Append(i);
				command.Parameters.Add(new SqlParameter("@p" + i, args[i] ?? DBNull.Value));
			}
			command.CommandText = sql.Append(')').ToString();
			return command;
		}

		/// <summary>
		/// A command that takes SqlParameter objects and runs on the thread's transaction, or on a
		/// connection of its own that closes with the reader.
		/// </summary>
		private class HandlerCommand : DbCommand
		{
			private readonly SqlParameterCollection m_parameters = new SqlCommand().Parameters;

			public HandlerCommand(string commandText)
			{
				CommandText = commandText;
			}

			/// <summary>
			/// CommandTimeout, CommandType, Connection and Transaction are stored here, but Build
			/// never copies them onto the MySqlCommand it runs. An ADO.NET provider's own command
			/// applies its timeout and uses the connection and transaction that are set on it.
			/// </summary>
			public override string CommandText { get; set; }
			public override int CommandTimeout { get; set; }
			public override CommandType CommandType { get; set; }
			public override bool DesignTimeVisible { get; set; }
			public override UpdateRowSource UpdatedRowSource { get; set; }
			protected override DbConnection DbConnection { get; set; }
			protected override DbTransaction DbTransaction { get; set; }
			protected override DbParameterCollection DbParameterCollection
			{
				get { return m_parameters; }
			}

			public override void Cancel() { }
			public override void Prepare() { }

			protected override DbParameter CreateDbParameter()
			{
				return new SqlParameter();
			}

			private MySqlCommand Build()
			{
				bool own = m_transaction == null;
				MySqlCommand command = new MySqlCommand(CommandText, own ? OpenConnection() : m_connection, m_transaction);
				foreach (SqlParameter p in m_parameters)
					command.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
				return command;
			}

			protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
			{
				MySqlCommand command = Build();
				if (command.Transaction == null)
					return command.ExecuteReader(CommandBehavior.CloseConnection);
				// On the thread's transaction the rows are read at once, so that further commands can
				// run on its connection while the caller reads them.
				DataTable rows = new DataTable();
				using (MySqlDataReader reader = command.ExecuteReader(behavior))
					rows.Load(reader);
				return rows.CreateDataReader();
			}

			public override int ExecuteNonQuery()
			{
				MySqlCommand command = Build();
				try { return command.ExecuteNonQuery(); }
				finally { if (command.Transaction == null) command.Connection.Dispose(); }
			}

			public override object ExecuteScalar()
			{
				MySqlCommand command = Build();
				try { return command.ExecuteScalar(); }
				finally { if (command.Transaction == null) command.Connection.Dispose(); }
			}
		}
	}
}
