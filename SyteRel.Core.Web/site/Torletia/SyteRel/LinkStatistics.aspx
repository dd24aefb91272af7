<%@ Page Language="C#" Inherits="SyteRel.Core.Web.Torletia.SyteRel.LinkStatistics" %>
<html>
<head><meta http-equiv="Content-Type" content="text/html; charset=utf-8" /><title>Link statistics</title>
<style>
.lstat_layer { position: absolute; z-index: 10; width: 90px; height: 20px; font: bold 11px sans-serif; opacity: 0.85; }
.lstat_color0 { background: #ffd966; } .lstat_color1 { background: #9fc5e8; } .lstat_color2 { background: #b6d7a8; } .lstat_color3 { background: #ea9999; }
</style>
</head>
<body>
<asp:Literal id="literalText" runat="server" />
<asp:Literal id="literalHtml" runat="server" />
<script>
for (var i = 0; i < linkIds.length; i++) {
	var link = document.getElementById(linkIds[i]), layer = document.getElementById('linkStat_Layer_' + i), r = link.getBoundingClientRect();
	layer.style.left = (r.right + window.scrollX + 4) + 'px'; layer.style.top = (r.top + window.scrollY) + 'px';
}
</script>
</body>
</html>
