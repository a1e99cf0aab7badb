<%@ Page Language="C#" %>
<%@ Register TagPrefix="jv" Namespace="Jalvevel.SP.WP" Assembly="001_JalvevelSPWP" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>RSS rotator</title>
</head>
<body>
    <form id="form" runat="server">
        <h2><%= rotator.Title %></h2>
        <jv:RssRotator ID="rotator" runat="server" RssFeedUrl="http://127.0.0.1:8001/feed.xml" NoToShow="3" />
    </form>
</body>
</html>
