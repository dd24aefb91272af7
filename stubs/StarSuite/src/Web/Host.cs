// Stand-in of the StarSuite host's part of a web site: at application start it starts every
// module found in the site's assemblies; an access-denied error answers 403; and one admin page
// shows each module's administration node with its menu control, or loads the control that a
// menu link names (Admin.aspx?control=~/path/Control.ascx).
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using StarSuite.Core;
using StarSuite.Core.Modules;
using StarSuite.Security;

namespace StarSuite.Web
{
	public class Global : HttpApplication
	{
		private static ArrayList m_modules = new ArrayList();

		public static ArrayList Modules
		{
			get { return m_modules; }
		}

		protected void Application_Start(object sender, EventArgs e)
		{
			foreach (IModule module in Settings.GetInstancesOfBaseType(typeof(IModule)))
			{
				module.OnApplicationStart(new ModuleContext());
				m_modules.Add(module);
			}
		}

		protected void Application_Error(object sender, EventArgs e)
		{
			if (Server.GetLastError().GetBaseException() is AccessDeniedException)
			{
				Server.ClearError();
				Response.Clear();
				Response.StatusCode = 403;
				Response.Write("<html><body><h1>Access denied</h1></body></html>");
			}
		}
	}

	public class AdminPage : Page
	{
		/// <summary>
		/// The name of the frame the module menus' links open in.
		/// </summary>
		public const string ContentTarget = "main";

		protected PlaceHolder placeHolderContent;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			string control = Request.QueryString["control"];
			if (control != null)
			{
				placeHolderContent.Controls.Add(LoadControl(control));
				return;
			}

			placeHolderContent.Controls.Add(new LiteralControl("<table width=\"100%\"><tr><td valign=\"top\" width=\"320\">"));
			foreach (IModule module in Global.Modules)
			{
				ModuleDisplayAttribute[] display = (ModuleDisplayAttribute[])module.GetType().GetCustomAttributes(typeof(ModuleDisplayAttribute), true);
				if (display.Length == 0 || !display[0].ShowInAdministration)
					continue;
				ModuleTreeNode node = module.AdministrationNode;

				// frame > node box > node body > holder > menu: the menu finds the frame as its fourth parent
				UserControl frame = new UserControl();
				frame.Attributes["Target"] = ContentTarget;
				Panel box = new Panel();
				box.Controls.Add(new LiteralControl("<h3><img src=\"" + ResolveUrl(node.SmallIconUrl) + "\" alt=\"\" /> "
					+ HttpUtility.HtmlEncode(node.Title) + "</h3>"));
				Panel body = new Panel();
				PlaceHolder holder = new PlaceHolder();
				holder.Controls.Add(LoadControl(node.NavigateUrl));
				body.Controls.Add(holder);
				box.Controls.Add(body);
				frame.Controls.Add(box);
				placeHolderContent.Controls.Add(frame);
			}
			placeHolderContent.Controls.Add(new LiteralControl("</td><td valign=\"top\"><iframe name=\"" + ContentTarget
				+ "\" style=\"width:100%;height:700px;border:1px solid #888\"></iframe></td></tr></table>"));
		}
	}
}
