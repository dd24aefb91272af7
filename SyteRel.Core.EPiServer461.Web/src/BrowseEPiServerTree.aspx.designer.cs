namespace SyteRel.Core.EP461.Web {
    public partial class BrowseEPiServerTree {
        
        protected System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
