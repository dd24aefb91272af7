<%@ Control Language="C#" Inherits="SyteRel.Core.Web.Torletia.SyteRel.Menu" %>
<p><asp:HyperLink id="hyperLinkComposeMailTitle" runat="server" Font-Bold="true" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/ComposeMailControl.ascx" /><br />
<asp:HyperLink id="hyperLinkComposeMailDesc" runat="server" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/ComposeMailControl.ascx" /></p>
<p><asp:HyperLink id="hyperLinkSentMailTitle" runat="server" Font-Bold="true" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/SentMailControl.ascx" /><br />
<asp:HyperLink id="hyperLinkSentMailDesc" runat="server" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/SentMailControl.ascx" /></p>
<p><asp:HyperLink id="hyperLinkManageRecipientsTitle" runat="server" Font-Bold="true" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/ManageRecipientsControl.ascx" /><br />
<asp:HyperLink id="hyperLinkManageRecipientsDesc" runat="server" NavigateUrl="~/Admin.aspx?control=~/Torletia/SyteRel/ManageRecipientsControl.ascx" /></p>
