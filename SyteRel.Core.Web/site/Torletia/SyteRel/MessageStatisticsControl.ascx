<%@ Control Language="C#" Inherits="SyteRel.Core.Web.Torletia.SyteRel.MessageStatisticsControl" %>
<ComponentArt:WebChart id="chartDelivery" runat="server" />
<ComponentArt:WebChart id="chartOpenedByDay" runat="server" />
<ComponentArt:WebChart id="WebChart1" runat="server" Visible="false" />
<p><asp:Button id="buttonExportOpened" runat="server" OnClick="buttonExportOpened_Click" />
<asp:Button id="buttonExportBounced" runat="server" OnClick="buttonExportBounced_Click" /></p>
