<%@ WebService Language="C#" Class="RallaRen.ScriptConnector.DataConnector" %>
