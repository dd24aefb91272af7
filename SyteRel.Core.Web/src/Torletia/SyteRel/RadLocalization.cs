/*
 * Editor localization page whose only change is to serve its response as text/javascript, set by a
 * Load handler attached in the constructor.
 */
using System;
using System.Web.UI.HtmlControls;

using Telerik.WebControls.RadEditorUtils;

namespace SyteRel.Core.Web.Torletia.SyteRel
{
	public class RadLocalization : Telerik.WebControls.RadEditorUtils.Localization
	{
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		
		public RadLocalization()
		{
			this.Load += new EventHandler(RadLocalization_Load);
		}

		private void RadLocalization_Load(object sender, EventArgs e)
		{
			Response.ContentType = "text/javascript";
		}
	}
}
