// Stand-in of the CMS's page tree control: renders the pages of the data file as nested lists,
// each page a link to its path on the site, which the page holding the tree lets the user pick.
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;

namespace EPiServer.WebControls
{
	public class ExplorerTree : WebControl
	{
		private ArrayList m_pages;

		public ExplorerTree() : base(HtmlTextWriterTag.Div)
		{
		}

		protected override void OnDataBinding(System.EventArgs e)
		{
			m_pages = DataFactory.Instance.GetPages();
			base.OnDataBinding(e);
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			if (m_pages != null)
				RenderChildren(writer, 0);
		}

		private void RenderChildren(HtmlTextWriter writer, int parent)
		{
			bool any = false;
			foreach (PageData page in m_pages)
			{
				if (page.Parent != parent)
					continue;
				if (!any)
					writer.Write("<ul>");
				any = true;
				writer.Write("<li><a href=\"" + HttpUtility.HtmlAttributeEncode(page.Path) + "\">" + HttpUtility.HtmlEncode(page.Name) + "</a>");
				RenderChildren(writer, page.PageLink.ID);
				writer.Write("</li>");
			}
			if (any)
				writer.Write("</ul>");
		}
	}
}
