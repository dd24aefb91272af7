namespace SyteRel.Core.EPiServer461.Web {
    public class BrowseEPiServerTree {
        
        protected System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
