/*
 * Page that renders a sent message's HTML body with a click-count layer for each link. Page_Load
 * builds a URL-to-clicks table from the message's links. AddLinkStatCode then rewrites every
 * anchor tag with an href through AddLinkStatIdAttribute, which gives each anchor an id and
 * records its id and URL in two parallel lists. From those lists the page appends one div per link
 * and a script array of the link ids in the same order, so div i belongs to linkIds[i].
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using StarSuite.Core.Globalization;
using StarSuite.Core.Modules;
using StarSuite.Core.Modules.Security;
using static StarSuite.Core.Settings;

using StarSuite.Security;

namespace SyteRel.Core.Web.Torletia.SyteRel
{
	public class LinkStatistics : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Literal literalText;

		protected Message m_message;
		protected System.Web.UI.WebControls.Literal literalHtml;

		/// <summary>
		/// Filled together by AddLinkStatIdAttribute with one entry each per anchor, so index i in
		/// both lists refers to the same link.
		/// </summary>
		private ArrayList m_linkStatUrls; // Url belonging to link layer
		private ArrayList m_linkStatIds;  // Bottommost link pointed to by layer

		protected void Page_Load(object sender, System.EventArgs e)
		{
			CheckAccess();

			// A missing or empty mid, or an ID with no message, leaves the literal empty.
			string messageId = Request.QueryString["mid"];
			if(messageId!=null && messageId!="")
			{
				
				m_message = SyteRelHandler.GetMessage(Convert.ToInt32(messageId));
				if(m_message==null)
				{
					return;
				}
				
				// hashtable with MessageLink.Url as key, NumOfClicks as value
				Hashtable linkClicks = new Hashtable();
				foreach(MessageLink mlink in m_message.Links)
				{
					// If several links share a URL, the last one's count wins.
					linkClicks[mlink.Url] = mlink.NumOfClicks;
				}

				literalHtml.Text = AddLinkStatCode(m_message.BodyHtml, linkClicks);
			}
		}

		private string AddLinkStatCode(string html, Hashtable linkClicks)
		{
			// Insert link statistics code in message body
			Regex r = new Regex(@"<a\s*[^>]*\shref\s*=\s*[^>]+>", RegexOptions.IgnoreCase);

			m_linkStatUrls = new ArrayList();
			m_linkStatIds  = new ArrayList();
			string resultWithLids = r.Replace(html, new MatchEvaluator(AddLinkStatIdAttribute));
			System.Text.StringBuilder innerHtml = new System.Text.StringBuilder(resultWithLids);

			int numOfStats = m_linkStatUrls.Count;

			// Add link statistics data divs
			for(int i=0; (i<numOfStats); i++)
			{
				int clicks = 0;
				// A URL with no recorded clicks, or the empty URL stored for a tag without an
				// href, shows 0.
				if(linkClicks[m_linkStatUrls[i]] != null)
				{
					clicks = (int)linkClicks[m_linkStatUrls[i]];
				}
				innerHtml.Append("<div id=\"linkStat_Layer_");
				innerHtml.Append(i);
				// The colour classes cycle through four values, so layer 5 gets lstat_color1.
				innerHtml.Append("\" class=\"lstat_layer lstat_color"+(i%4)+"\""
					+" onmouseover=\"this.style.zIndex=11;\" onmouseout=\"this.style.zIndex=10;\">"
					+"<table border=\"0\" width=\"100%\" height=\"100%\" cellpadding=\"0\" cellspacing=\"0\">"
					+"<tr>"
					+"<td width=\"22\"></td>"
					+"<td align=\"center\" valign=\"middle\">");
				innerHtml.Append(String.Format(GlobalizationHandler.GetTranslation("syterel_literalHtmlLinkClicks"),clicks));
				innerHtml.Append("</td>"
					+"</tr>"
					+"</table>"
					+"</div>");
			}
			// Add script to find links in the message body based on Link ID attribute
			innerHtml.Append("<script language=\"javascript\">var linkIds=new Array(");
			// Emits the ids as a comma-separated JavaScript array, for example var linkIds=new
			// Array('linkStat_Link_0','menu');
			for(int i=0; (i<m_linkStatIds.Count);i++)
			{
				innerHtml.Append("'"+m_linkStatIds[i]+"'");
				if(i<m_linkStatIds.Count-1)
				{
					innerHtml.Append(",");
				}
			}
			innerHtml.Append(");</script>");
			return innerHtml.ToString();
		}

		// Add extra Id="linkStat_Link_#" attribute to links
		private string AddLinkStatIdAttribute(System.Text.RegularExpressions.Match m)
		{
			string text = m.ToString();

			// An anchor that already has an id keeps it, and its value is captured without quotes.
			Match mId = Regex.Match(text,@"\sid\s*=\s*[""']?([^ ""'>]*)[""']?",RegexOptions.IgnoreCase|RegexOptions.Compiled);

			// if link already have an Id, store it
			if(mId.Success)
			{
				m_linkStatIds.Add(mId.Groups[1].ToString());
			}
			// else add an id
			else
			{
				// Inserts the id before the final '>', so <a href="x"> becomes <a href="x"
				// id="linkStat_Link_0">. The number is the list's current count, which includes
				// anchors that kept their own id: after one such anchor, the next untagged one
				// gets linkStat_Link_1.
				text = Regex.Replace(text, @">$", " id=\"linkStat_Link_"+m_linkStatIds.Count+"\">");
				m_linkStatIds.Add("linkStat_Link_"+m_linkStatIds.Count);
			}

			// Find link url
			Match mHref = Regex.Match(text,@"\shref\s*=\s*(?:(?:\""([^\"">]*)\"")|(?:\'([^\'>]*)\')|(?:([^\""\' >][^ >]*)))",RegexOptions.IgnoreCase|RegexOptions.Compiled);

			// if there is a link
			if(mHref.Success)
			{
				// Group 1 is a double-quoted value, group 2 a single-quoted one, and group 3 an
				// unquoted one ending at a space or '>'. An empty string is stored when none
				// applies, so both lists keep the same length.
				if(mHref.Groups[1].Success)
				{
					m_linkStatUrls.Add(mHref.Groups[1].ToString());
				}
				else if(mHref.Groups[2].Success)
				{
					m_linkStatUrls.Add(mHref.Groups[2].ToString());
				}
				else if(mHref.Groups[3].Success)
				{
					m_linkStatUrls.Add(mHref.Groups[3].ToString());
				}
				else
				{
					m_linkStatUrls.Add("");
				}
			}
			// if no link exists
			else
			{
				m_linkStatUrls.Add("");
			}
			return text;
		}

		/// <summary>
		/// Throws AccessDeniedException when the user lacks Read rights on the module, before any
		/// message is loaded.
		/// </summary>
		private void CheckAccess()
		{
			IUser currentUser = DefaultSecurity.CurrentUser;
			IModuleAccessRights rights = 
				currentUser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);

			if(!rights.Read) 
			{
				throw new AccessDeniedException();
			}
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
