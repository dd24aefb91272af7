<%@ Control Language="C#" Inherits="SyteRel.Core.Web.ManageRecipientsControl" %>
<h2>Manage recipients</h2>
<asp:Panel id="panelRecipients" runat="server">
Source: <asp:DropDownList id="dropDownListSource" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListSource_SelectedIndexChanged" />
<asp:RequiredFieldValidator id="validatorSource" runat="server" ControlToValidate="dropDownListSource" Text="*" />
Site: <asp:DropDownList id="dropDownListSite" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListSite_SelectedIndexChanged" />
<asp:RequiredFieldValidator id="validatorSite" runat="server" ControlToValidate="dropDownListSite" Text="*" />
<table>
<tr><th>List</th><th>Recipients</th><th>Created</th><th></th></tr>
<asp:Repeater id="repeaterRecipientContainers" runat="server">
<ItemTemplate>
<tr><td><%# DataBinder.Eval(Container.DataItem, "Name") %></td>
<td><%# DataBinder.Eval(Container.DataItem, "NumOfRecipients") %></td>
<td><%# FormatDateTime((DateTime)DataBinder.Eval(Container.DataItem, "CreateDate")) %></td>
<td><asp:Button id="buttonDownload" runat="server" Text="Download" CausesValidation="false" OnCommand="ButtonDownload_Command" CommandArgument='<%# DataBinder.Eval(Container.DataItem, "ID").ToString() %>' />
<asp:Button id="buttonRemove" runat="server" Text="Remove" CausesValidation="false" OnCommand="ButtonRemove_Command" CommandArgument='<%# DataBinder.Eval(Container.DataItem, "ID").ToString() %>' /></td></tr>
</ItemTemplate>
</asp:Repeater>
</table>
</asp:Panel>
<asp:Panel id="panelImport" runat="server">
<h3>Import</h3>
<asp:PlaceHolder id="placeHolderImportFinished" runat="server" Visible="false"><p>The import has started; the new list shows here when it is done.</p></asp:PlaceHolder>
<asp:PlaceHolder id="placeHolderImportStart" runat="server">
Name: <asp:TextBox id="textBoxImportName" runat="server" />
<asp:RequiredFieldValidator id="validatorName" runat="server" ControlToValidate="textBoxImportName" Text="*" /><br />
File: <input type="file" id="fileImport" runat="server" />
<asp:RequiredFieldValidator id="validatorFile" runat="server" ControlToValidate="fileImport" Text="*" />
<asp:RequiredFieldValidator id="Requiredfieldvalidator1" runat="server" ControlToValidate="dropDownListSource" Text="*" /><br />
<asp:Button id="buttonImportRecipients" runat="server" OnClick="ButtonImportRecipients_Click" />
</asp:PlaceHolder>
</asp:Panel>
