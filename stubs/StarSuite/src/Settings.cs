// Stand-in of the StarSuite host's settings: the security in force, and the implementations of a
// type in the loaded assemblies and in the application's bin folder.
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace StarSuite.Core
{
	public static class Settings
	{
		private static readonly StarSuite.Core.Modules.Security.SecurityHandler m_defaultSecurity = new StarSuite.Core.Modules.Security.SecurityHandler();

		public static StarSuite.Core.Modules.Security.SecurityHandler DefaultSecurity
		{
			get { return m_defaultSecurity; }
		}

		/// <summary>
		/// Creates one instance of each public, non-abstract class that implements or derives from
		/// the type, in the assemblies of the application.
		/// </summary>
		public static object[] GetInstancesOfBaseType(Type baseType)
		{
			string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");
			foreach (string dll in Directory.GetFiles(bin, "*.dll"))
			{
				try { Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
				catch (BadImageFormatException) { }
			}

			ArrayList instances = new ArrayList();
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = assembly.GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types; }
				foreach (Type type in types)
				{
					if (type != null && type.IsClass && !type.IsAbstract && type.IsPublic && baseType.IsAssignableFrom(type))
						instances.Add(Activator.CreateInstance(type));
				}
			}
			return instances.ToArray();
		}
	}
}
