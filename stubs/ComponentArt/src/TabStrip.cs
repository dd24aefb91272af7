// Stand-in of the ComponentArt tab strip and multi-page: plain HTML tabs and page views.
// Choosing a tab posts the form back; the selected tab and the tabs' enabled state travel in a
// hidden field, so the server knows them before Load, and carry over across postbacks.
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;

namespace ComponentArt.Web.UI
{
	public class TabStrip : Control, IPostBackDataHandler
	{
		private const string Script = "function caTab(id,i){var h=document.getElementById(id),s=h.value.split('|'),"
			+ "m=s[1].split('');m[i]='1';h.value=i+'|'+m.join('');h.form.submit();return false;}";

		/// <summary>
		/// The id of the MultiPage whose page view follows the selected tab.
		/// </summary>
		public string MultiPageId
		{
			get { return (string)ViewState["MultiPageId"]; }
			set { ViewState["MultiPageId"] = value; }
		}

		public TabStripTabCollection Tabs
		{
			get { return new TabStripTabCollection(Controls); }
		}

		public TabStripTab SelectedTab
		{
			get { return SelectedIndex < Controls.Count ? Tabs[SelectedIndex] : null; }
			set { SelectedIndex = Controls.IndexOf(value); }
		}

		private int SelectedIndex
		{
			get { return ViewState["SelectedIndex"] == null ? 0 : (int)ViewState["SelectedIndex"]; }
			set
			{
				ViewState["SelectedIndex"] = value;
				MultiPage multiPage = MultiPageId == null ? null : NamingContainer.FindControl(MultiPageId) as MultiPage;
				if (multiPage != null)
					multiPage.SelectedIndex = value;
			}
		}

		protected override void AddParsedSubObject(object obj)
		{
			if (obj is TabStripTab)
				Controls.Add((Control)obj);
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string[] state = postCollection[postDataKey].Split('|');
			for (int i = 0; i < Controls.Count && i < state[1].Length; i++)
				Tabs[i].Enabled = state[1][i] == '1';
			SelectedIndex = Int32.Parse(state[0]);
			return false;
		}

		public void RaisePostDataChangedEvent()
		{
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Page.ClientScript.RegisterClientScriptBlock(typeof(TabStrip), "caTab", Script, true);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			StringBuilder enabled = new StringBuilder();
			writer.Write("<div class=\"tabstrip\" style=\"border-bottom:1px solid #888;margin:4px 0\">");
			for (int i = 0; i < Controls.Count; i++)
			{
				TabStripTab tab = Tabs[i];
				enabled.Append(tab.Enabled ? '1' : '0');
				string style = "display:inline-block;padding:3px 10px;margin-right:2px;border:1px solid #888;border-bottom:none;"
					+ (i == SelectedIndex ? "background:#fff;font-weight:bold" : "background:#ddd");
				if (tab.Enabled && i != SelectedIndex)
					writer.Write("<a href=\"#\" style=\"{0}\" onclick=\"return caTab('{1}',{2})\">{3}</a>", style, ClientID, i, HttpUtility.HtmlEncode(tab.Text));
				else
					writer.Write("<span style=\"{0}{1}\">{2}</span>", style, tab.Enabled ? "" : ";color:#999", HttpUtility.HtmlEncode(tab.Text));
			}
			writer.Write("</div><input type=\"hidden\" name=\"{0}\" id=\"{1}\" value=\"{2}|{3}\" />", UniqueID, ClientID, SelectedIndex, enabled);
		}
	}

	public class TabStripTab : Control
	{
		public string Text
		{
			get { return (string)ViewState["Text"]; }
			set { ViewState["Text"] = value; }
		}

		public bool Enabled
		{
			get { return ViewState["Enabled"] == null || (bool)ViewState["Enabled"]; }
			set { ViewState["Enabled"] = value; }
		}

		public int GetCurrentIndex()
		{
			return Parent.Controls.IndexOf(this);
		}
	}

	public class TabStripTabCollection
	{
		private ControlCollection m_controls;

		internal TabStripTabCollection(ControlCollection controls)
		{
			m_controls = controls;
		}

		public TabStripTab this[int index]
		{
			get { return (TabStripTab)m_controls[index]; }
		}

		public void Add(TabStripTab tab)
		{
			m_controls.Add(tab);
		}

		public void Clear()
		{
			m_controls.Clear();
		}
	}

	/// <summary>
	/// Shows the selected page view; the others are rendered hidden, so their fields still post.
	/// </summary>
	public class MultiPage : Control
	{
		public ControlCollection PageViews
		{
			get { return Controls; }
		}

		public int SelectedIndex
		{
			get { return ViewState["SelectedIndex"] == null ? 0 : (int)ViewState["SelectedIndex"]; }
			set { ViewState["SelectedIndex"] = value; }
		}

		protected override void AddParsedSubObject(object obj)
		{
			if (obj is PageView)
				Controls.Add((Control)obj);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			for (int i = 0; i < Controls.Count; i++)
			{
				writer.Write("<div id=\"{0}\"{1}>", Controls[i].ClientID, i == SelectedIndex ? "" : " style=\"display:none\"");
				Controls[i].RenderControl(writer);
				writer.Write("</div>");
			}
		}
	}

	public class PageView : Control
	{
	}
}
