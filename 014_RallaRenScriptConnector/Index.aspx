<%@ Page Language="C#" Inherits="RallaRen.ScriptConnector.Index" %>
<!DOCTYPE html>
<html>
<head><title>Script Connectors</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Literal ID="content" runat="server" />
    </form>
</body>
</html>
