<%@ Page Language="C#" Inherits="SyteRel.Core.EP461.Web.BrowseEPiServerTree" %>
<%@ Register TagPrefix="EPiServer" Namespace="EPiServer.WebControls" Assembly="EPiServer" %>
<html>
<head><title>Pick a page</title></head>
<body>
<form id="form1" runat="server">
<EPiServer:ExplorerTree id="explorerTree" runat="server" />
</form>
<script type="text/javascript">
// A click on a page hands its path and name to the mail source that opened this window.
document.getElementById('<%= explorerTree.ClientID %>').onclick = function (e) {
	var link = e.target;
	if (link.tagName != 'A' || !window.opener)
		return true;
	var field = function (name) { return opener.document.getElementById(new RegExp('[?&]' + name + '=([^&]*)').exec(location.search)[1]); };
	field('url').value = link.getAttribute('href');
	field('name').value = link.textContent;
	window.close();
	return false;
};
</script>
</body>
</html>
