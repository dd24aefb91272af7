/*
 * Shows statistics for one sent message in a tab strip and lets the user download the addresses
 * that clicked its links. Page_Load checks read access and loads the message named by the mid
 * query value. It then sets the translated captions and adds a MessageStatisticsControl to the
 * message statistics page view on every request. The export handler writes the clicked addresses
 * as a tab-separated attachment and ends the response.
 */
namespace SyteRel.Core.Web.Torletia.SyteRel 
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using StarSuite.Core;
	using StarSuite.Core.Globalization;
	using StarSuite.Core.Modules.Security;
	using StarSuite.Security;
	
	/// <summary>
	///		Summary description for SyteRelMessagePopup.
	/// </summary>
	public class SyteRelMessagePopup : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Literal literalHtml;
		protected System.Web.UI.WebControls.Literal literalText;
		protected Message m_message;
		protected ComponentArt.Web.UI.TabStrip tabStripTabs;
		protected ComponentArt.Web.UI.TabStripTab tabStripTabLinkStats;
		protected ComponentArt.Web.UI.TabStripTab tabStripTabMessageStats;
		protected ComponentArt.Web.UI.MultiPage multiPageTabs;
		protected ComponentArt.Web.UI.PageView pageViewLinkStats;
		protected System.Web.UI.WebControls.Button buttonExportClicked;
		protected ComponentArt.Web.UI.PageView pageViewMessageStats;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			CheckAccess();

			// If mid is missing or empty, m_message stays null.
			string param = Request.QueryString["mid"];

			if (param != null && param != "")
			{
				m_message = SyteRelHandler.GetMessage(Convert.ToInt32(param));
			}

			tabStripTabLinkStats.Text = GlobalizationHandler.GetTranslation("syterel_tabStripTabLinkStats");
			tabStripTabMessageStats.Text = GlobalizationHandler.GetTranslation("syterel_tabStripTabMessageStats");

			// Loaded on every request, postbacks included, because dynamically added controls are
			// not recreated between requests.
			System.Web.UI.Control _messageStatisticsControl = LoadControl("MessageStatisticsControl.ascx");
			
			pageViewMessageStats.Controls.Add(_messageStatisticsControl);

			buttonExportClicked.Text = GlobalizationHandler.GetTranslation("syterel_buttonExportClicked");

		}

		private void CheckAccess() 
		{
			StarSuite.Core.Modules.Security.IUser user = Settings.DefaultSecurity.CurrentUser;
			IModuleAccessRights accessRights = user.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName); 

			if (!accessRights.Read)
				throw new AccessDeniedException();
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

		#region Manage tab event handlers

		/// <summary>
		/// Writes one line per clicked link, the e-mail address and the URL separated by a tab,
		/// each ending with CRLF.
		/// </summary>
		protected void buttonExportClicked_Click(object sender, EventArgs e)
		{
			MessageLinkClickCollection _links = SyteRelHandler.GetMessageClickedAddresses(m_message);

				Response.BufferOutput = true; 
				Response.ContentType = "application/vnd.ms-excel"; 
				Response.AddHeader("Content-Disposition", "attachment; filename=\"clicked.txt\""); 

				for ( int i = 0; i < _links.Count; i++ )
				{
					Response.Write(_links[i].Email + "\t" + _links[i].Url);
					Response.Write("\r\n");

					// Flushes after rows 0, 1000, 2000 and so on, so a large export reaches the
					// client in pieces rather than all at the end.
					if ( ( i % 1000 ) == 0 ) Response.Flush();
				}

				Response.Flush();
				// Ending the response here keeps the page's own markup out of the downloaded file.
				Response.End();
		}
		#endregion
	}
}
