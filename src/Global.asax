<%@ Application Codebehind="Global.asax.cs" Inherits="CasinoOL.WebApiApplication" Language="C#" %>
