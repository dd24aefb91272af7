<%@ Control Language="C#" Inherits="SyteRel.Core.EP.Web.DocSyteRelSource" %>
<p>Document path on this server:
<input type="text" size="40" value="<%= Server.HtmlEncode(hiddenDocumentUrl.Value) %>" onchange="document.getElementById('<%= hiddenDocumentUrl.ClientID %>').value = this.value;" />
<input type="hidden" id="hiddenDocumentUrl" runat="server" />
<asp:CustomValidator id="validatorDocument" runat="server" Display="Dynamic" ErrorMessage="The document must be on this server and readable." /></p>
