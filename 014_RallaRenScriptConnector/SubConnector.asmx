<%@ WebService Language="C#" Class="RallaRen.ScriptConnector.SubConnector" %>
