// Stand-in of the Telerik rich text editor: a plain text area whose text comes back on postback
// as Html, and the page base the editor's localization script is served from.
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

namespace Telerik.WebControls
{
	public class RadEditor : Control, IPostBackDataHandler
	{
		public string Html
		{
			get { return (string)ViewState["Html"] ?? ""; }
			set { ViewState["Html"] = value; }
		}

		public string Language
		{
			get { return (string)ViewState["Language"]; }
			set { ViewState["Language"] = value; }
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			Html = postCollection[postDataKey];
			return false;
		}

		public void RaisePostDataChangedEvent()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<textarea name=\"{0}\" id=\"{1}\" lang=\"{2}\" rows=\"15\" style=\"width:100%\">{3}</textarea>",
				UniqueID, ClientID, Language, HttpUtility.HtmlEncode(Html));
		}
	}
}

namespace Telerik.WebControls.RadEditorUtils
{
	public class Localization : Page
	{
		/// <summary>
		/// The text area has no strings to localize, so the script is empty.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
		}
	}
}
