<%@ Application Inherits="StarSuite.Web.Global" %>
