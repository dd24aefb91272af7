<%@ Page Language="C#" Inherits="SyteRel.Core.Web.Torletia.SyteRel.RadLocalization" %>
<form id="form1" runat="server"></form>
