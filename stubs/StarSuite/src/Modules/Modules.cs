// Stand-in of the StarSuite host's module contracts.
using System;
using System.Collections;

namespace StarSuite.Core.Modules
{
	public interface ISite
	{
		int ID { get; }
		string Name { get; }
	}

	public interface IModule
	{
		void OnApplicationStart(ModuleContext context);
		ModuleTreeNode AdministrationNode { get; }
		string UniqueName { get; }
	}

	public class ModuleContext
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ModuleDisplayAttribute : Attribute
	{
		private bool m_showInAdministration;

		public ModuleDisplayAttribute(bool showInAdministration, bool showInMenu)
		{
			m_showInAdministration = showInAdministration;
		}

		/// <summary>
		/// Read by the host's admin page.
		/// </summary>
		public bool ShowInAdministration
		{
			get { return m_showInAdministration; }
		}
	}

	public class ModuleTreeNode
	{
		public ModuleTreeNode(string title, string navigateUrl, string pageNavigateUrl, string smallIconUrl,
			string largeIconUrl, string uniqueName, object tag, ModuleTreeNodeCollection children)
		{
			Title = title;
			NavigateUrl = navigateUrl;
			PageNavigateUrl = pageNavigateUrl;
			SmallIconUrl = smallIconUrl;
			LargeIconUrl = largeIconUrl;
			UniqueName = uniqueName;
			Children = children;
		}

		public string Title { get; private set; }
		public string NavigateUrl { get; private set; }
		public string PageNavigateUrl { get; private set; }
		public string SmallIconUrl { get; private set; }
		public string LargeIconUrl { get; private set; }
		public string UniqueName { get; private set; }
		public ModuleTreeNodeCollection Children { get; private set; }
	}

	public class ModuleTreeNodeCollection : CollectionBase
	{
	}
}
