<%@ Page Language="C#" Inherits="StarSuite.Web.AdminPage" %>
<html>
<head><title>Administration</title>
<style>body { font-family: sans-serif; font-size: 13px; } td, th { padding: 2px 6px; text-align: left; }</style>
</head>
<body>
<form id="formAdmin" runat="server">
<asp:PlaceHolder id="placeHolderContent" runat="server" />
</form>
</body>
</html>
