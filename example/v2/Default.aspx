<%@ Page Language="C#" %>
<%@ Register TagPrefix="jv" Namespace="Jalvevel.SP.WP" Assembly="002_JalvevelSPWP" %>
<%@ Register TagPrefix="sp" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>RSS rotator</title>
    <%-- As a SharePoint master page would: the part registers only rssrotator.js. --%>
    <script type="text/javascript" src="/_layouts/jalvevel.rssrotator/jquery-1.3.2.js"></script>
    <script type="text/javascript" src="/_layouts/jalvevel.rssrotator/jquery.cycle.all.js"></script>
</head>
<body>
    <form id="form" runat="server">
        <table>
            <tr>
                <td style="vertical-align:top;width:400px;">
                    <jv:RssRotator ID="rotator" runat="server" PA_RssFeedUrl="http://127.0.0.1:8002/feed.xml"
                        PB_TotalFeedCount="4" PC_NoItemsDisplay="2" PF_DisplayDate="true" PFD_DisplayHeaderLink="true" />
                </td>
                <td style="vertical-align:top;">
                    <sp:ToolPane ID="toolPane" runat="server" WebPartID="rotator" />
                </td>
            </tr>
        </table>
    </form>
</body>
</html>
