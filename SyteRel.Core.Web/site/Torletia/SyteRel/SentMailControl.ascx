<%@ Control Language="C#" Inherits="SyteRel.Core.Web.SentMailControl" %>
<h2>Sent messages</h2>
<table>
<tr><td>Site</td><td><asp:DropDownList id="dropDownListSite" runat="server" AutoPostBack="true" />
<asp:RequiredFieldValidator id="validatorSite" runat="server" ControlToValidate="dropDownListSite" Text="*" /></td></tr>
<tr><td>Source</td><td><asp:DropDownList id="dropDownListRecipientSource" runat="server" AutoPostBack="true" />
<asp:RequiredFieldValidator id="validatorRecipientSource" runat="server" ControlToValidate="dropDownListRecipientSource" Text="*" /></td></tr>
<tr><td>List</td><td><asp:DropDownList id="dropDownListRecipientContainer" runat="server" AutoPostBack="true" />
<asp:RequiredFieldValidator id="validatorRecipientContainer" runat="server" ControlToValidate="dropDownListRecipientContainer" Text="*" /></td></tr>
<tr><td>Subject</td><td><asp:TextBox id="textBoxSubject" runat="server" /></td></tr>
<tr><td>Sent from</td><td><asp:DropDownList id="dropDownListSentYearStart" runat="server" AutoPostBack="true" />
<asp:DropDownList id="dropDownListSentMonthStart" runat="server" AutoPostBack="true" />
<asp:DropDownList id="dropDownListSentDayStart" runat="server" /></td></tr>
<tr><td>Sent to</td><td><asp:DropDownList id="dropDownListSentYearEnd" runat="server" AutoPostBack="true" />
<asp:DropDownList id="dropDownListSentMonthEnd" runat="server" AutoPostBack="true" />
<asp:DropDownList id="dropDownListSentDayEnd" runat="server" /></td></tr>
<tr><td></td><td><asp:Button id="buttonSearch" runat="server" /></td></tr>
</table>
<table>
<tr><th>Subject</th><th>Created</th><th>Scheduled</th><th>Recipients</th><th>Opened</th><th>Bounced</th><th>Clicks</th><th></th></tr>
<asp:Repeater id="repeaterSentMails" runat="server">
<ItemTemplate>
<tr><td><a target="_blank" href='Admin.aspx?control=~/Torletia/SyteRel/SyteRelMessagePopup.ascx&amp;mid=<%# DataBinder.Eval(Container.DataItem, "ID") %>'><%# HttpUtility.HtmlEncode((string)DataBinder.Eval(Container.DataItem, "Subject")) %></a></td>
<td><%# FormatDateTime((DateTime)DataBinder.Eval(Container.DataItem, "CreateDate")) %></td>
<td><%# FormatDateTime((DateTime)DataBinder.Eval(Container.DataItem, "ScheduledSendDate")) %></td>
<td><%# DataBinder.Eval(Container.DataItem, "NumOfRecipients") %></td>
<td><%# DataBinder.Eval(Container.DataItem, "NumOfUniqueOpened") %></td>
<td><%# DataBinder.Eval(Container.DataItem, "NumUniqueBounced") %></td>
<td><%# DataBinder.Eval(Container.DataItem, "NumOfClicks") %></td>
<td><asp:Button id="buttonRemove" runat="server" Text="Archive" CausesValidation="false" OnCommand="ButtonRemove_Command" CommandArgument='<%# DataBinder.Eval(Container.DataItem, "ID").ToString() %>' /></td></tr>
</ItemTemplate>
</asp:Repeater>
</table>
