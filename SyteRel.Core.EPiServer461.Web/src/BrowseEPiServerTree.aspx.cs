/*
 * Shows an EPiServer explorer tree on a system page and binds the tree's data only on the first
 * request, not on postbacks.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace SyteRel.Core.EP461.Web
{
	/// <summary>
	/// BrowseEPiServerTree の概要の説明をします。
	/// </summary>
    public partial class BrowseEPiServerTree : EPiServer.SystemPage
	{
        #region Controls

        protected EPiServer.WebControls.ExplorerTree explorerTree;

		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
            // The tree is bound once per visit; a postback skips this call and does not bind it
            // again.
            if (!IsPostBack)
                explorerTree.DataBind();
		}

		#region Web フォーム デザイナで生成されたコード 
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN : この呼び出しは、ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
            base.OnInit(e);
		}
		
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
        {
            this.Load += new System.EventHandler(Page_Load);
        }
		#endregion
	}
}
