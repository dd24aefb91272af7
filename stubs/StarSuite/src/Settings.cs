// Stand-in of the StarSuite host's settings: finds the implementations of a type in the
// loaded assemblies and in the application's bin folder.
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace StarSuite.Core
{
	public static class Settings
	{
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
