<%@ Application Language="C#" %>
<script runat="server">
    // Logging (DorbeRex.Search.Logging) is configured from the site's Logger.config before the
    // first logger is made; log files go to Logs/.
    void Application_Start()
    {
        DorbeRex.Search.Logging.LogManager.Reconfigure(Server.MapPath("~/Logger.config"), Server.MapPath("~/Logs"), false);
    }
</script>
