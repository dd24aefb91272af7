/*
 * User control that fills six menu links with translated titles and descriptions for composing,
 * sent messages and recipient management. All six open in the same target frame or window. The
 * target comes from the Target attribute of the user control four levels up the control tree. The
 * control therefore works only when placed at that depth inside a UserControl carrying that
 * attribute.
 */
using System;

namespace SyteRel.Core.Web.Torletia.SyteRel
{
	public class Menu : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.HyperLink hyperLinkComposeMailTitle;
		protected System.Web.UI.WebControls.HyperLink hyperLinkComposeMailDesc;
		protected System.Web.UI.WebControls.HyperLink hyperLinkSentMailTitle;
		protected System.Web.UI.WebControls.HyperLink hyperLinkSentMailDesc;
		protected System.Web.UI.WebControls.HyperLink hyperLinkManageRecipientsTitle;
		protected System.Web.UI.WebControls.HyperLink hyperLinkManageRecipientsDesc;
		
		protected void Page_Load(object sender, EventArgs e)
		{
			// Throws if the fourth ancestor is not a UserControl or has no Target attribute.
			string target = ((System.Web.UI.UserControl)(this.Parent.Parent.Parent.Parent)).Attributes["Target"].ToString();
			hyperLinkComposeMailTitle.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelComposeMessage");
			hyperLinkSentMailTitle.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelSentMessages");
			hyperLinkManageRecipientsTitle.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelManageRecipients");
			hyperLinkComposeMailDesc.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelComposeMessageDesc");
			hyperLinkSentMailDesc.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelSentMessagesDesc");
			hyperLinkManageRecipientsDesc.Text = StarSuite.Core.Globalization.GlobalizationHandler.GetTranslation("syterel_labelManageRecipientsDesc");
			// Titles and descriptions share one target, so both links to a page open in the same
			// place.
			hyperLinkComposeMailTitle.Target = target;
			hyperLinkSentMailTitle.Target = target;
			hyperLinkManageRecipientsTitle.Target = target;
			hyperLinkComposeMailDesc.Target = target;
			hyperLinkSentMailDesc.Target = target;
			hyperLinkManageRecipientsDesc.Target = target;

		}

		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		private void InitializeComponent()
		{    

		}


	}
}
