<%@ Page Language="C#" Inherits="StarSuite.Web.AdminPage" ValidateRequest="false" %>
<html>
<head><meta http-equiv="Content-Type" content="text/html; charset=utf-8" /><title>Administration</title>
<style>body { font-family: sans-serif; font-size: 13px; } td, th { padding: 2px 6px; text-align: left; } .aspNetDisabled { opacity: 0.5; pointer-events: none; }</style>
</head>
<body>
<form id="formAdmin" runat="server">
<asp:PlaceHolder id="placeHolderContent" runat="server" />
</form>
</body>
</html>
