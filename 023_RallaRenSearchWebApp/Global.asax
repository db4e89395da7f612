<%@ Application Inherits="RallaRen.Search.WebApp.WebApiApplication" Language="C#" %>
