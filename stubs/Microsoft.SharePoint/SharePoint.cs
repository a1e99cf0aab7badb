// Stand-in for SharePoint (Microsoft.SharePoint), which can't be had here: the members this
// project calls, and no more. The current site is the ASP.NET application of the request.
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb { ServerRelativeUrl = HttpContext.Current.Request.ApplicationPath }; }
        }
    }

    public class SPWeb
    {
        public string ServerRelativeUrl { get; set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>There are no other privileges to take here: runs the code as it is.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
