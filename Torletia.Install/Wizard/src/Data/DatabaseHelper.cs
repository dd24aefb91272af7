using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Torletia.Install.Wizard.Data
{
	/// <summary>
	/// Reaches the site's SQL Server database.
	/// </summary>
	public class DatabaseHelper
	{
		private static string s_connectionString = "";

		/// <summary>
		/// The site's database, as entered on the SQL Server step.
		/// </summary>
		public static string ConnectionString
		{
			get { return s_connectionString; }
			set { s_connectionString = value; }
		}

		/// <summary>
		/// Reads a setting of the site; null where it is not set or cannot be read.
		/// </summary>
		public static string GetSetting(string key)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(s_connectionString))
				{
					SqlCommand command = new SqlCommand("SELECT SettingValue FROM tblSetting WHERE SettingKey = @key", connection);
					command.Parameters.AddWithValue("@key", key);
					connection.Open();
					return command.ExecuteScalar() as string;
				}
			}
			catch (Exception ex)
			{
				// An unreachable database reads as no setting here; the closer step then fails
				// when it opens its transaction.
				Debug.LogError(String.Format("Could not read the setting '{0}'.", key), ex);
				return null;
			}
		}

		/// <summary>
		/// Runs a script batch by batch (split on GO lines) inside the transaction.
		/// </summary>
		public void ExecuteNonQueryBatch(TextReader reader, SqlTransaction transaction)
		{
			ExecuteNonQueryBatch(reader, transaction, null);
		}

		/// <summary>
		/// Runs a script batch by batch (split on GO lines) inside the transaction, each token
		/// replaced by its value.
		/// </summary>
		public void ExecuteNonQueryBatch(TextReader reader, SqlTransaction transaction, NameValueCollection tokens)
		{
			StringBuilder batch = new StringBuilder();
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					ExecuteBatch(batch.ToString(), transaction, tokens);
					batch.Length = 0;
				}
				else
				{
					batch.AppendLine(line);
				}
			}
			ExecuteBatch(batch.ToString(), transaction, tokens);
		}

		private void ExecuteBatch(string sql, SqlTransaction transaction, NameValueCollection tokens)
		{
			if (tokens != null)
			{
				foreach (string token in tokens)
					sql = sql.Replace(token, tokens[token]);
			}
			if (sql.Trim().Length == 0)
				return;
			SqlCommand command = new SqlCommand(sql, transaction.Connection, transaction);
			command.ExecuteNonQuery();
		}
	}
}
