<%@ Page Language="C#" Inherits="SyteRel.Core.Web.GoMail" %>
<html><body><form id="Form1" runat="server"></form></body></html>
