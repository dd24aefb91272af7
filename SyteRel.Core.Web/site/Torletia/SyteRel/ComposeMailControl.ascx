<%@ Control Language="C#" AutoEventWireup="false" Inherits="SyteRel.Core.Web.ComposeMailControl" %>
<script type="text/javascript">
function syterelPreview() {
	var address = prompt('Send a preview to this address:', '');
	if (!address) return false;
	document.getElementById('<%= hiddenPreviewAddress.ClientID %>').value = address;
	return true;
}
</script>
<h2>Compose message</h2>
<asp:Panel id="panelMessageSent" runat="server" Visible="false" style="border:1px solid #6a6;background:#efe;padding:4px"><asp:Label id="labelSuccess" runat="server" /></asp:Panel>
<asp:Panel id="panelMessageNotSent" runat="server" Visible="false" style="border:1px solid #a66;background:#fee;padding:4px"><asp:Label id="labelFailure" runat="server" /></asp:Panel>
<asp:ValidationSummary id="validationSummary" runat="server" EnableClientScript="false" />
<input type="hidden" id="hiddenPreviewAddress" runat="server" />
<ComponentArt:TabStrip id="tabStripTabs" runat="server" MultiPageId="multiPageTabs">
<ComponentArt:TabStripTab runat="server" /><ComponentArt:TabStripTab runat="server" /><ComponentArt:TabStripTab runat="server" /><ComponentArt:TabStripTab runat="server" />
</ComponentArt:TabStrip>
<ComponentArt:MultiPage id="multiPageTabs" runat="server">
<ComponentArt:PageView runat="server">
<table>
<tr><td>Source</td><td><asp:DropDownList id="dropDownListSources" runat="server" AutoPostBack="true" /></td></tr>
<tr><td>Site</td><td><asp:DropDownList id="dropDownListSite" runat="server" AutoPostBack="true" /></td></tr>
<tr><td>Recipients</td><td><asp:DropDownList id="dropDownListRecipients" runat="server" />
<asp:RequiredFieldValidator runat="server" ControlToValidate="dropDownListRecipients" Text="*" /></td></tr>
<tr><td>Sender name</td><td><asp:TextBox id="textBoxSenderName" runat="server" /></td></tr>
<tr><td>Sender address</td><td><asp:TextBox id="textBoxSenderAddress" runat="server" />
<asp:RequiredFieldValidator runat="server" ControlToValidate="textBoxSenderAddress" Text="*" /></td></tr>
<tr><td>Subject</td><td><asp:TextBox id="textBoxSubject" runat="server" Columns="50" />
<asp:RequiredFieldValidator runat="server" ControlToValidate="textBoxSubject" Text="*" /></td></tr>
</table>
<p><a href="#" onclick="return caTab('<%= tabStripTabs.ClientID %>',1)">Next &raquo;</a></p>
</ComponentArt:PageView>
<ComponentArt:PageView runat="server">
<ComponentArt:TabStrip id="tabStripHtmlBody" runat="server" MultiPageId="multiPageHtmlBody">
<ComponentArt:TabStripTab runat="server" Text="Editor" /><ComponentArt:TabStripTab runat="server" Text="URL" />
</ComponentArt:TabStrip>
<ComponentArt:MultiPage id="multiPageHtmlBody" runat="server">
<ComponentArt:PageView runat="server"><telerik:RadEditor id="radEditorHTML" runat="server" /></ComponentArt:PageView>
<ComponentArt:PageView runat="server">URL of the page: <asp:TextBox id="textBoxHtmlUrl" runat="server" Columns="60" />
<asp:CustomValidator id="validatorHtmlUrl" runat="server" Text="* The page could not be read." /></ComponentArt:PageView>
</ComponentArt:MultiPage>
<p><a href="#" onclick="return caTab('<%= tabStripTabs.ClientID %>',2)">Next &raquo;</a></p>
</ComponentArt:PageView>
<ComponentArt:PageView runat="server">
<ComponentArt:TabStrip id="tabStripTextBody" runat="server" MultiPageId="multiPageTextBody">
<ComponentArt:TabStripTab runat="server" Text="Editor" /><ComponentArt:TabStripTab runat="server" Text="URL" />
</ComponentArt:TabStrip>
<ComponentArt:MultiPage id="multiPageTextBody" runat="server">
<ComponentArt:PageView runat="server"><asp:TextBox id="textBoxTextBody" runat="server" TextMode="MultiLine" Rows="15" style="width:100%" /></ComponentArt:PageView>
<ComponentArt:PageView runat="server">URL of the text: <asp:TextBox id="textBoxTextUrl" runat="server" Columns="60" />
<asp:CustomValidator id="validatorTextUrl" runat="server" Text="* The text could not be read." /></ComponentArt:PageView>
</ComponentArt:MultiPage>
<p><a href="#" onclick="return caTab('<%= tabStripTabs.ClientID %>',3)">Next &raquo;</a></p>
</ComponentArt:PageView>
<ComponentArt:PageView runat="server">
<p><asp:CheckBox id="checkBoxSchedule" runat="server" AutoPostBack="true" /></p>
<asp:PlaceHolder id="placeHolderCalendar" runat="server" Visible="false">
<asp:Calendar id="calendarScheduleDate" runat="server" />
Time: <asp:DropDownList id="dropDownListScheduleHour" runat="server" />:<asp:DropDownList id="dropDownListScheduleMinute" runat="server" />
</asp:PlaceHolder>
<p><asp:CheckBox id="checkBoxSpamFilterOptimize" runat="server" /><br />
<asp:CheckBox id="checkBoxRemoveScriptTags" runat="server" /></p>
<p><asp:Button id="buttonSend" runat="server" /> <asp:Button id="buttonSendPreview" runat="server" OnClientClick="return syterelPreview();" /></p>
</ComponentArt:PageView>
</ComponentArt:MultiPage>
