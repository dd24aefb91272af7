<%@ Control Language="C#" Inherits="SyteRel.Core.EP.Web.EPiServerMailSource" %>
<p>CMS page id:
<input type="text" size="6" value="<%= Server.HtmlEncode(hiddenPageUrl.Value) %>" onchange="document.getElementById('<%= hiddenPageUrl.ClientID %>').value = this.value;" />
<input type="hidden" id="hiddenPageUrl" runat="server" />
<asp:CustomValidator id="validatorPage" runat="server" Display="Dynamic" ErrorMessage="There is no CMS page with this id, or it could not be read." /></p>
