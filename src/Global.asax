<%@ Application Codebehind="Global.asax.cs" Inherits="minimalist_oauth_rp.MvcApplication" Language="C#" %>
