<%-- Stand-in for SharePoint's list feed page: serves the RSS feed of the list whose id is the
     List parameter. A list here is the RSS file lists/<id>.xml beside this page. --%>
<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";
        Response.WriteFile(MapPath("lists/" + new Guid(Request.QueryString["List"]) + ".xml"));
    }
</script>
