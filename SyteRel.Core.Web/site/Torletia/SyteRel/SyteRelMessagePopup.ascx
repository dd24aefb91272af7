<%@ Control Language="C#" Inherits="SyteRel.Core.Web.Torletia.SyteRel.SyteRelMessagePopup" %>
<h2><%= m_message == null ? "" : HttpUtility.HtmlEncode(m_message.Subject) %></h2>
<asp:Literal id="literalText" runat="server" /><asp:Literal id="literalHtml" runat="server" />
<ComponentArt:TabStrip id="tabStripTabs" runat="server" MultiPageId="multiPageTabs">
<ComponentArt:TabStripTab id="tabStripTabMessageStats" runat="server" />
<ComponentArt:TabStripTab id="tabStripTabLinkStats" runat="server" />
</ComponentArt:TabStrip>
<ComponentArt:MultiPage id="multiPageTabs" runat="server">
<ComponentArt:PageView id="pageViewMessageStats" runat="server" />
<ComponentArt:PageView id="pageViewLinkStats" runat="server">
<asp:Button id="buttonExportClicked" runat="server" OnClick="buttonExportClicked_Click" /><br />
<iframe src='<%= ResolveUrl("LinkStatistics.aspx") %>?mid=<%= HttpUtility.UrlEncode(Request.QueryString["mid"]) %>' style="width:100%;height:500px;border:1px solid #888"></iframe>
</ComponentArt:PageView>
</ComponentArt:MultiPage>
