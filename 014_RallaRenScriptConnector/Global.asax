<%@ Application Language="C#" %>
<script runat="server">
    // Logging (DorbeRex.Search.Logging) is configured from the site's Logger.config, the file the
    // connector's troubleshooting switch rewrites, before the first logger is made.
    void Application_Start()
    {
        DorbeRex.Search.Logging.LogManager.Reconfigure(Server.MapPath("~/Logger.config"), Server.MapPath("~/Logs"), false);
    }
</script>
