<%@ WebService Language="C#" Class="RallaRen.Search.WebApp.LegacyApi.UserNativeGroups, RallaRen.Search.WebApp" %>
