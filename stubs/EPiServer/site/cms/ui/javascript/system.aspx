<%@ Page Language="C#" ContentType="text/javascript" %>
// Stand-in of the CMS system script page: the mail sources call nothing from it.
