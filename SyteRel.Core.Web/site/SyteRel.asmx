<%@ WebService Language="C#" Class="SyteRel.Core.Web.SyteRel" %>
