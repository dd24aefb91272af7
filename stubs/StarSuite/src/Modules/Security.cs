// Stand-in of the StarSuite host's security. There is no sign-in here: the current user holds,
// for every module and site, the rights named in the "StarSuiteRights" application setting
// ("Read,Administrate" when it is missing), so a site's configuration can take rights away.
using System;
using System.Configuration;
using StarSuite.Core.Modules;

namespace StarSuite.Core.Modules.Security
{
	public interface IModuleAccessRights
	{
		bool Read { get; }
		bool Administrate { get; }
	}

	public interface IUser
	{
		IModuleAccessRights GetTotalModuleAccessRights(string moduleName);
		IModuleAccessRights GetTotalSiteAccessRights(ISite site);
	}

	public class SecurityHandler
	{
		public IUser CurrentUser
		{
			get { return new ConfiguredUser(); }
		}

		private class ConfiguredUser : IUser, IModuleAccessRights
		{
			private string m_rights = "," + (ConfigurationManager.AppSettings["StarSuiteRights"] ?? "Read,Administrate").Replace(" ", "") + ",";

			public bool Read
			{
				get { return m_rights.Contains(",Read,"); }
			}

			public bool Administrate
			{
				get { return m_rights.Contains(",Administrate,"); }
			}

			public IModuleAccessRights GetTotalModuleAccessRights(string moduleName)
			{
				return this;
			}

			public IModuleAccessRights GetTotalSiteAccessRights(ISite site)
			{
				return this;
			}
		}
	}
}

namespace StarSuite.Security
{
	public class AccessDeniedException : ApplicationException
	{
		public AccessDeniedException() : base("Access denied.")
		{
		}
	}
}
