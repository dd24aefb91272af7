<%@ Control Language="C#" Inherits="SyteRel.Core.EP461.Web.EPiServerMailSource" %>
<p>CMS 4.61 page:
<asp:TextBox id="textBoxPageName" runat="server" />
<input type="hidden" id="hiddenPageUrl" runat="server" />
<input type="button" value="Browse..." onclick="window.open('<%= ResolveUrl("BrowseEPiServerTree.aspx") %>?url=<%= hiddenPageUrl.ClientID %>&amp;name=<%= textBoxPageName.ClientID %>', 'browseTree', 'width=320,height=400');" />
<asp:CustomValidator id="validatorPage" runat="server" Display="Dynamic" ErrorMessage="The page must be on this server and readable." /></p>
