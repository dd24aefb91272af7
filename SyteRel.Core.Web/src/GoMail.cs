using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using StarSuite.Core;

namespace SyteRel.Core.Web
{
	public class GoMail : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		protected void Page_Load(object sender, EventArgs e)
		{
			int intMessageId = 0;
			string strUrl = null;
			Message rMessage = null;

			string strIdentifier = null;
			bool bOpened = true;

			try
			{
				// read parameters
				intMessageId = Convert.ToInt32(Request.QueryString.Get("mid"));
				strUrl = Server.HtmlDecode(Request.QueryString.Get("url"));
				strIdentifier = Request.QueryString.Get("id");
				// op should be true for links in messages opened in mails, journals & fax
				bOpened = Convert.ToBoolean(Request.QueryString.Get("op"));

				if( (intMessageId!=0) && (strIdentifier != null) && (strUrl != null) )
				{
					// register click
					rMessage = SyteRelHandler.GetMessage(intMessageId);

					if(bOpened) // link in message opened
					{
						SyteRelHandler.AddOpenedMessage(rMessage, strIdentifier);
					}
					else // link clicked in message
					{
						SyteRelHandler.AddMessageLinkClick(rMessage, strIdentifier, strUrl);
					}
				}
			}
			catch(Exception exc)
			{
				LogHandler.WriteLogEntry(exc.Message, LogEntryType.Error);
			}
			finally
			{
				// redirect only within this site or to an address that the message itself holds
				Uri target;
				if(strUrl != null && Uri.TryCreate(Request.Url, strUrl, out target) && (target.Authority == Request.Url.Authority
					|| (rMessage != null && Server.HtmlDecode(rMessage.BodyHtml + rMessage.BodyText).Contains(strUrl))))
				{
					// redirect to url
					Response.Redirect(strUrl);
				}
			}
		}

		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
	}
}
