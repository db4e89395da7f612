<%@ WebService Language="C#" Class="RallaRen.Connectors.AzureBlob.DataConnector" %>
