// Stand-in of the StarCommunity platform's entry point, and its data access: SQL text on the
// stand-in's own tables through the host's DatabaseHandler, so that it joins the thread's
// transaction.
using System;
using System.Data;
using System.Data.Common;
using StarSuite.Core;
using StarSuite.Core.Data;
using StarCommunity.Core.Modules.Security;

namespace StarCommunity.Core
{
	public static class StarCommunitySystem
	{
		private static readonly StarCommunityContext m_currentContext = new StarCommunityContext();

		public static StarCommunityContext CurrentContext
		{
			get { return m_currentContext; }
		}
	}

	public class StarCommunityContext
	{
		private readonly SecurityHandler m_defaultSecurity = new SecurityHandler();

		public SecurityHandler DefaultSecurity
		{
			get { return m_defaultSecurity; }
		}
	}

	internal static class Sql
	{
		/// <summary>
		/// A command on the SQL text, with the arguments as parameters @p0, @p1, ...
		/// </summary>
		public static DbCommand Command(string text, params object[] args)
		{
			DbCommand command = DatabaseHandler.GetCommand(false, text, CommandType.Text);
			for (int i = 0; i < args.Length; i++)
			{
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = "@p" + i;
				parameter.Value = args[i] ?? DBNull.Value;
				command.Parameters.Add(parameter);
			}
			return command;
		}

		public static object SiteID(Site site)
		{
			return site != null ? (object)site.ID : null;
		}
	}
}
