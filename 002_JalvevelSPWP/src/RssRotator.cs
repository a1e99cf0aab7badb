/*
 * Shows an RSS feed as a rotating list inside a SharePoint page. The feed is fetched during an
 * asynchronous client callback, not during the page request. On the first request,
 * CreateChildControls builds a panel that says "Loading ...", adds the stylesheet, and registers
 * scripts. A startup script then calls back with 'init'. RaiseCallbackEvent stores that argument,
 * and GetCallbackResult rebuilds the panel, fetches and trims the feed, and merges it with the
 * serialized settings. It transforms that XML with XSL and returns the HTML and the XML joined by
 * '¤'. Errors collected in _ErrorMessageLog replace the normal output.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Xml;
using System.Security;
using System.Net;
using System.Text;
using System.IO;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using System.Net.Cache;
using System.Web.UI.HtmlControls;
using System.Xml.Xsl;
using System.Collections.Generic;
using System.Web;
using Jalvevel.SP.WP.Toolparts;
using WebPart = Microsoft.SharePoint.WebPartPages.WebPart;

namespace Jalvevel.SP.WP
{
    /// <summary>
    /// Properties marked XmlElement are written under the JalvevelRssRotator root when serialized;
    /// those marked XmlIgnore are left out of that XML and are kept only through their
    /// Personalizable attribute.
    /// </summary>
    [Guid("81d870d6-80a1-4b5e-a461-624201d94110")]
    [XmlRoot("JalvevelRssRotator")]
    [Serializable]
    public class RssRotator : WebPart, ICallbackEventHandler
    {
        #region Fields

        /// <summary>
        /// Set by RaiseCallbackEvent and read, then cleared, by GetCallbackResult; ASP.NET calls
        /// those two in that order within one callback request.
        /// </summary>
        private string _EventArgument = String.Empty;
        private bool _LinkInNewWindow = false;
        private bool _LinkRelativeURL = false;
        private bool _DisplayDate = false;
        private bool _DisplayHeaderLink = false;

        /// <summary>
        /// Millisecond value recomputed from _DelayTime by GetScriptRotator each time the script is
        /// built.
        /// </summary>
        private int _DelayTimeMsec;
        private int _DelayTime;
        /// <summary>
        /// Cache duration in seconds; zero, the default, turns off XmlDataSource caching in
        /// DatabindControls.
        /// </summary>
        private int _DataCache;

        /// <summary>
        /// The element the client swaps out: its ClientID is passed as the callback context, and it
        /// is rendered both on page load and in the callback result.
        /// </summary>
        private Panel uiPnlRotatorContainer = new Panel();
        /// <summary>
        /// Shows "Loading ..." until DatabindControls removes it; in a failed callback it carries
        /// the red error text instead.
        /// </summary>
        private Literal uiLitDynamicMessage = new Literal();
        private Repeater uiRptDisplay = new Repeater();
        /// <summary>
        /// Holds the fetched feed text and applies the item XPath and cache settings.
        /// </summary>
        private XmlDataSource uiXmlDataSource = new XmlDataSource();
        private XmlDocument _RssXMLDocument = new XmlDocument();
        private HtmlGenericControl divContainer = new HtmlGenericControl("div");

        private SyndicationFeed _SyndicationFeed = new SyndicationFeed();
        /// <summary>
        /// Collects exception messages from child control creation, rendering and the callback; any
        /// content here makes RenderContents show only the error.
        /// </summary>
        private StringBuilder _ErrorMessageLog = new StringBuilder();

        #endregion

        #region Public Properties
        
        /// <summary>
        /// Either an absolute URL, or a server-relative path that GetResponse prefixes with the
        /// current request's scheme, host and port when _LinkRelativeURL is true.
        /// </summary>
        string _RssFeedUrl = "http://blog.example/category/syndication.axd";

        /// <summary>
        /// Hidden from the generic property pane; the PickerToolPart created in GetToolParts edits
        /// it by the literal name "PA_RssFeedUrl", so renaming the property breaks that picker.
        /// </summary>
        [XmlElement("SourceURL")]
        [Category("Configuration")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        [WebDescription("Please enter the URL for the Rss feed.")]
        [WebDisplayName("Rss Feed URL")]
        public string PA_RssFeedUrl
        {
            get { return _RssFeedUrl; }
            set { _RssFeedUrl = value; }
        }

        /// <summary>
        /// Upper bound on feed items kept. For example, with 5 and a feed of 12 items,
        /// DatabindControls limits the XPath to items 1–5 and removes items 6–12 from the document.
        /// </summary>
        int _TotalFeedCount = 5;

        [XmlElement("ItemsToImport")]
        [Category("Configuration")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter the number of feed items to import.")]
        [WebDisplayName("Number of feed items to import")]
        public int PB_TotalFeedCount
        {
            get { return _TotalFeedCount; }
            set { _TotalFeedCount = value; }
        }

        /// <summary>
        /// In this class it is only copied into the settings XML by SerializeThis, so its effect
        /// depends on the XSL that reads that XML.
        /// </summary>
        int _NoItemsDisplay = 1;

        [XmlElement("ItemsToDisplay")]
        [Category("Configuration")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter number of feed items to display.")]
        [WebDisplayName("Number of feed items to display")]
        public int PC_NoItemsDisplay
        {
            get { return _NoItemsDisplay; }
            set { _NoItemsDisplay = value; }
        }

        /// <summary>
        /// Like the display count, only written into the settings XML; any trimming of story text
        /// is up to the stylesheet.
        /// </summary>
        int _DescriptionSize = 140;

        [XmlElement("DescriptionSize")]
        [Category("Configuration")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter the number of characters of main story to display.")]
        [WebDisplayName("Number of characters in story")]
        public int PD_DescriptionSize
        {
            get { return _DescriptionSize; }
            set { _DescriptionSize = value; }
        }

        /// <summary>
        /// Passed to the stylesheet through the settings XML; no code here changes link targets.
        /// </summary>
        [XmlElement("LinkInNewWindow")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please select open link in new window.")]
        [WebDisplayName("Open link in new window")]
        [Category("Configuration")]
        public bool PE_LinkInNewWindow
        {
            get { return _LinkInNewWindow; }
            set { _LinkInNewWindow = value; }
        }

        /// <summary>
        /// Changes how GetResponse builds the request URL and is also copied into the settings XML.
        /// </summary>
        [XmlElement("LinkRelativeURL")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        [WebDescription("Please select if internal (ie /Pages/listfeed.aspx?List=%7B...) vs external (ie www.smh.com.au). Provides AAM support.")]
        [WebDisplayName("URL is internal (points to Sharepoint list)")]
        [Category("Configuration")]
        public bool PEE_LinkRelativeURL
        {
            get { return _LinkRelativeURL; }
            set { _LinkRelativeURL = value; }
        }

        /// <summary>
        /// Read only by the stylesheet, through the DisplayDate element of the settings XML.
        /// </summary>
        [XmlElement("DisplayDate")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please select to display item date.")]
        [WebDisplayName("Display date")]
        [Category("Configuration")]
        public bool PF_DisplayDate
        {
            get { return _DisplayDate; }
            set { _DisplayDate = value; }
        }

        /// <summary>
        /// Read only by the stylesheet, through the DisplayHeaderLink element of the settings XML.
        /// </summary>
        [XmlElement("DisplayHeaderLink")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please select to make title a link.")]
        [WebDisplayName("Display title link")]
        [Category("Configuration")]
        public bool PFD_DisplayHeaderLink
        {
            get { return _DisplayHeaderLink; }
            set { _DisplayHeaderLink = value; }
        }
        
        /// <summary>
        /// Default effect; ParseEffect turns Scroll_Up into "scrollUp" for the rotator script.
        /// </summary>
        EffectOptions _Effect = EffectOptions.Scroll_Up;

        [XmlIgnore]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter transition effects.")]
        [WebDisplayName("Rotation Effect")]
        [Category("Configuration")]
        public EffectOptions PG_Effect
        {
            get { return _Effect; }
            set { _Effect = value; }
        }

        /// <summary>
        /// Starting value only: GetScriptRotator overwrites it from _TransitionTime before it is
        /// used.
        /// </summary>
        int _TransitionTimeMsec = 4000;

        /// <summary>
        /// Seconds before the first rotation; the backing _DelayTime starts at 0, so there is no
        /// initial delay unless set.
        /// </summary>
        [XmlIgnore]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter initial delay (seconds).")]
        [WebDisplayName("Initial delay (seconds)")]
        [Category("Configuration")]
        public int PH_DelayTime
        {
            get { return _DelayTime; }
            set { _DelayTime = value; }
        }

        /// <summary>
        /// Seconds each item stays shown; the default 4 becomes 4000 ms in the script call.
        /// </summary>
        int _TransitionTime = 4;
        [XmlIgnore]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter transitions delay (seconds).")]
        [WebDisplayName("Transition delay (seconds)")]
        [Category("Configuration")]
        public int PI_TransitionTime
        {
            get { return _TransitionTime; }
            set { _TransitionTime = value; }
        }

        /// <summary>
        /// Recomputed from _TransitionSpeed by GetScriptRotator; the starting value is not used in
        /// the script.
        /// </summary>
        int _TransitionSpeedMsec = 2000;

        /// <summary>
        /// Seconds the effect animation takes; the default 1 becomes 1000 ms.
        /// </summary>
        int _TransitionSpeed = 1;
        [XmlIgnore]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter transitions speed (seconds).")]
        [WebDisplayName("Transition speed (seconds)")]
        [Category("Configuration")]
        public int PJ_TransitionSpeed
        {
            get { return _TransitionSpeed; }
            set { _TransitionSpeed = value; }
        }

        /// <summary>
        /// Values above zero enable absolute-expiry caching of the feed data for that many seconds.
        /// </summary>
        [XmlIgnore]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Please enter duration to cache Rss Data (seconds).")]
        [WebDisplayName("Rss cache duration (seconds)")]
        [Category("Configuration")]
        public int PK_DataCache
        {
            get { return _DataCache; }
            set { _DataCache = value; }
        }

        /// <summary>
        /// When non-empty, DatabindControls transforms the merged XML with this stylesheet; when
        /// empty, it uses the RssRotator.xslt file under _layouts instead.
        /// </summary>
        private string _Xsl = "";
        [HtmlDesignerAttribute("", HtmlEditorBuilderType = "string")]
        [XmlIgnore]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Xsl
        {
            get { return _Xsl; }
            set { _Xsl = value; }
        }

        /// <summary>
        /// Filled by DatabindControls with the merged settings-plus-feed XML and returned as the
        /// second part of every callback result.
        /// </summary>
        private string _Xml = String.Empty;
        [XmlIgnore]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Xml
        {
            get { return _Xml; }
            set { _Xml = value; }
        }

        private string _Rss = "";
        [XmlElement("RSSFeed")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RSS
        {
            get { return _Rss; }
            set { _Rss = value; }
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// WebPartExportMode.All lets an exported web part file include all properties, whatever
        /// their sensitivity marking.
        /// </summary>
        public RssRotator()
        {
            this.ExportMode = WebPartExportMode.All;
        }

        #endregion Constructors

        #region Event Handlers

        protected override void OnInit(EventArgs e)
        {
            this.Page.Init += new EventHandler(InitPage);

            base.OnInit(e);
        }

        private void InitPage(object sender, EventArgs e_Init)
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Only builds the placeholder and registers scripts; the feed is not fetched here.
        /// LoadControls must run first because the callback script embeds the panel's ClientID,
        /// which depends on the panel's ID and its place in the control tree. Exceptions are logged
        /// rather than thrown, so the rest of the page still loads.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                LoadControls();
                RegisterLoadScripts();
                RegisterScripts();
                base.CreateChildControls();
            }
            catch (Exception e)
            {
                _ErrorMessageLog.AppendLine(e.Message);
            }
        }

        /// <summary>
        /// On a normal request the panel still holds only the data source and the "Loading ..."
        /// literal; the real content arrives later through the callback.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            try
            {
                if (_ErrorMessageLog.Length > 0)
                {
                    DisplayErrorMessage(writer);
                    return;
                }

                uiPnlRotatorContainer.RenderControl(writer);
            }
            catch (Exception e)
            {
                _ErrorMessageLog.AppendLine(e.Message);
                DisplayErrorMessage(writer);
            }
        }

        #endregion Event Handlers

        #region Methods
        
        /// <summary>
        /// Four slots, in this order: the generic pane for WebBrowsable properties, the standard
        /// web part settings, the feed URL picker, and the XSL editor. The array size must match
        /// the number of parts assigned.
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[4];
            WebPartToolPart webPartToolPart = new WebPartToolPart();
            CustomPropertyToolPart customTool = new CustomPropertyToolPart();
            toolparts[0] = customTool;
            toolparts[1] = webPartToolPart;

            PickerToolPart pickerToolPart = new PickerToolPart();
            pickerToolPart.Title = "RSS Source";
            pickerToolPart.Items.Add(new PickerToolPart.PickerItem("Internal RSS Source", "PA_RssFeedUrl", PickerToolPart.PickerType.List));
            toolparts[2] = pickerToolPart;

            XslToolPart xslTool = new XslToolPart();
            toolparts[3] = xslTool;
            return toolparts;
        }

        /// <summary>
        /// Only stores the argument; the work happens in GetCallbackResult. The half-second Sleep
        /// blocks the request thread before the result is produced.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            _EventArgument = eventArgument;
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Only the argument "init" builds content; any other argument returns an empty HTML part
        /// followed by whatever _Xml holds. The client splits the result on '¤' and uses only the
        /// first two pieces.
        /// </summary>
        public string GetCallbackResult()
        {
           
            var sw = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(sw);
            
            if (_EventArgument == "init")
            {

                try
                {
                    // Building and binding here means the remote feed is read during the callback,
                    // after the page itself has been delivered.
                    LoadControls();
                    DatabindControls();
                }
                catch (Exception e)
                {
                    _ErrorMessageLog.AppendLine(e.Message);
                    // Replace mutates the StringBuilder itself, turning each AppendLine break into
                    // <br /> before the text is placed in the panel.
                    uiLitDynamicMessage.Text = "<span style=\"color:Red;\">Error loading webpart: " + _ErrorMessageLog.Replace(Environment.NewLine, "<br />").ToString() + "</span>";
                    uiPnlRotatorContainer.Controls.Add(uiLitDynamicMessage);
                }

                uiPnlRotatorContainer.RenderControl(htmlWriter);
            }
            _EventArgument = string.Empty;

            // Turns each "&amp;#39;" in the rendered markup into a plain apostrophe. For example,
            // "it&amp;#39;s" becomes "it's".
            return string.Format("{0}¤{1}", sw.ToString().Replace("&amp;#39;", "'"), _Xml);
        }

        /// <summary>
        /// Emits a startup script that waits for jQuery's document ready, then issues an
        /// asynchronous callback with argument 'init'. The context is the panel's ClientID joined
        /// to "uiLitRawXml" by '¤'. The handler name includes this part's ClientID, so several
        /// rotators on one page get separate handlers. The script needs jQuery's $ on the page.
        /// </summary>
        private void RegisterLoadScripts()
        {
            ClientScriptManager clientScript = Page.ClientScript;
            if (!clientScript.IsClientScriptIncludeRegistered("WCCycleRssFeedLoad_" + this.ClientID))
            {
                StringBuilder strScript = new StringBuilder();                                
                strScript.AppendLine("$(document).ready(function() {")
                .AppendLine("         " + Page.ClientScript.GetCallbackEventReference(this, "'init'",
                        "HandleRssRotatorCallbackResult_" + this.ClientID,
                        "'" + string.Format("{0}¤uiLitRawXml", uiPnlRotatorContainer.ClientID) + "'", true))
                .AppendLine("   });");

                // The handler replaces the panel's parent innerHTML with the returned markup, then
                // starts the rotator on the new panel. The rotator timings are fixed into the
                // script when the page is rendered. If an element with id uiLitRawXml exists, it
                // receives the XML text escaped through jQuery's text() and html().
                strScript.AppendLine("function HandleRssRotatorCallbackResult_" + this.ClientID + "(arg, context){")
                .AppendLine("  try{").AppendLine("    var elements = context.split('¤');")
                .AppendLine("    var args = arg.split('¤');")
                .AppendLine("    var rotator = document.getElementById(elements[0]); ")
                .AppendLine("    if(rotator){ ")
                .AppendLine("      rotator.parentNode.innerHTML = args[0]; ")
                .AppendLine("      " + this.GetScriptRotator())
                .AppendLine("    } ")
                .AppendLine("    var toolpartXml = document.getElementById(elements[1]); ")
                .AppendLine("    if(toolpartXml){ ")
                .AppendLine("      toolpartXml.innerHTML = $('<div/>').text(args[1]).html();")
                .AppendLine("    } ")
                .AppendLine("  } ")
                .AppendLine("  catch(e){")
                .AppendLine("     alert('Error on callback: ' + e + ' ' + e.Message);")
                .AppendLine("     window.status = 'Error on JalvevelRssRotator callback: ' + e.Message;")
                .AppendLine("  } ")
                .AppendLine("} ");
                // The key includes the ClientID, so each instance registers its own startup
                // script.
                clientScript.RegisterStartupScript(this.GetType(), "WCCycleRssFeedLoad_" + this.ClientID, strScript.ToString(), true);
            }
        }

        /// <summary>
        /// The script include is registered once per page under its key. The stylesheet link is
        /// added on each call, so every instance adds its own link element. Page.Header must exist
        /// (a server-side head); otherwise the exception is caught and logged by
        /// CreateChildControls.
        /// </summary>
        private void RegisterScripts()
        {
            ClientScriptManager csm = Page.ClientScript;

            if (!csm.IsClientScriptIncludeRegistered("rssrotator.js"))
            {
                csm.RegisterClientScriptInclude(this.GetType(), "rssrotator.js", "/_layouts/jalvevel.rssrotator/rssrotator.js");
            }

            //add css
            HtmlHead head = Page.Header;
            HtmlLink link = new HtmlLink();

            link.Attributes.Add("rel", "stylesheet");
            link.Attributes.Add("type", "text/css");
            link.Href = "/_layouts/jalvevel.rssrotator/rssrotator.css";
            head.Controls.Add(link);
        }

        /// <summary>
        /// Converts the second-based settings to milliseconds with int arithmetic, so inputs above
        /// 2147483 seconds exceed int range. With the defaults (0, 4, 1, Scroll_Up) it returns
        /// "WCCycleRssFeed('&lt;panel id&gt;', 0, 4000, 1000, 'scrollUp');".
        /// </summary>
        private string GetScriptRotator()
        {            
            _DelayTimeMsec = _DelayTime * 1000;
            _TransitionTimeMsec = _TransitionTime * 1000;
            _TransitionSpeedMsec = _TransitionSpeed * 1000;

            return "WCCycleRssFeed('" + uiPnlRotatorContainer.ClientID + "', " + _DelayTimeMsec.ToString() + ", " + _TransitionTimeMsec.ToString() + ", " + _TransitionSpeedMsec.ToString() + ", '" + ParseEffect(_Effect) + "');";
        }

        /// <summary>
        /// Replace turns the newlines that AppendLine added into &lt;br /&gt; in the log itself
        /// before it is written.
        /// </summary>
        private void DisplayErrorMessage(HtmlTextWriter writer)
        {
            writer.Write("<span style=\"color:Red;\">Error loading webpart: " + _ErrorMessageLog.Replace(Environment.NewLine, "<br />").ToString() + "</span>");
        }

        /// <summary>
        /// Gives the panel a fixed ID and class for the script and stylesheet, and turns off view
        /// state so nothing about its content round-trips. The data source is placed inside the
        /// panel so it joins the control tree.
        /// </summary>
        private void LoadControls()
        {
            uiPnlRotatorContainer.ID = "RssFeedContainer";
            uiPnlRotatorContainer.CssClass = "rssrotatorcontainer";
            uiPnlRotatorContainer.EnableViewState = false;
            uiPnlRotatorContainer.Controls.Add(uiXmlDataSource);

            uiLitDynamicMessage.Text = "Loading ...";
            uiPnlRotatorContainer.Controls.Add(uiLitDynamicMessage);
            this.Controls.Add(uiPnlRotatorContainer);
        }

        /// <summary>
        /// Fetches the feed if the data source has none and keeps the first _TotalFeedCount items.
        /// It builds one XML document with the settings elements and the feed's rss element under a
        /// JalvevelRssRotator root, stores it in _Xml, and swaps the loading literal for the
        /// transformed HTML.
        /// </summary>
        private void DatabindControls()
        {

            uiXmlDataSource.ID = "uiXmlDataSource";
            // With a count of 5 this yields "rss/channel/item[position()<=5]", which limits the
            // items the data source returns for binding.
            uiXmlDataSource.XPath = String.Format("rss/channel/item[position()<={0}]", _TotalFeedCount.ToString());
            uiXmlDataSource.EnableViewState = false;
            // Caching is on only for positive durations, and entries expire a fixed time after
            // they are stored.
            uiXmlDataSource.EnableCaching = _DataCache > 0;
            uiXmlDataSource.CacheDuration = _DataCache;
            uiXmlDataSource.CacheExpirationPolicy = DataSourceCacheExpiry.Absolute;
            uiXmlDataSource.CacheKeyDependency = _RssFeedUrl;

            // The fetch runs only when the data source has no data yet.
            if (String.IsNullOrEmpty(uiXmlDataSource.Data))
            {
                uiXmlDataSource.Data = GetResponse();
            }

            uiXmlDataSource.DataBind();
            XmlDocument xmlDoc = new XmlDocument();
            // The serialized settings become the base document, whose root element is
            // JalvevelRssRotator.
            xmlDoc.LoadXml(SerializeThis());
            _RssXMLDocument = uiXmlDataSource.GetXmlDocument();
            // GetXmlDocument gives the whole feed, so items past the count are removed here; only
            // item elements directly under rss/channel are matched.
            foreach (XmlNode node in _RssXMLDocument.SelectNodes(String.Format("rss/channel/item[position()>{0}]", _TotalFeedCount.ToString())))
            {
                _RssXMLDocument.SelectSingleNode("rss/channel").RemoveChild(node);
            }
           
            // Import new Node to the  
            // current XmlDocument.  
            XmlNode newNode = xmlDoc.ImportNode(_RssXMLDocument.SelectSingleNode("rss"), true);

            // FirstChild is the settings root element because SerializeThis omits the XML
            // declaration.
            xmlDoc.FirstChild.AppendChild(newNode);

            _Xml = xmlDoc.OuterXml;

            uiPnlRotatorContainer.Controls.Remove(uiLitDynamicMessage);
            Literal uiLitMarkup = new Literal();
            // A custom stylesheet takes priority; otherwise the default file under _layouts is
            // used.
            if (!string.IsNullOrEmpty(_Xsl))
            {
                uiLitMarkup.Text = GetTransformResults(_Xsl, _Xml);
            }
            else
            {
                uiLitMarkup.Text = GetXmlForBrowser(_Xml);
            }
            uiPnlRotatorContainer.Controls.Add(uiLitMarkup);
        }

        /// <summary>
        /// Gets the Rss feed contents.
        /// </summary>
        private string GetResponse()
        {
            HttpWebResponse response = null;
            StreamReader sReader = null;

            try
            {
                string url;
                string baseUrl;
                if (this._LinkRelativeURL)
                {
                    baseUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
                    url = baseUrl + _RssFeedUrl;
                }
                else
                {
                    url = _RssFeedUrl;
                }

                System.Uri uri = new System.Uri(url);
                System.Net.HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

            // Bypasses the HTTP cache on every request; the only caching is the XmlDataSource
            // cache set up in DatabindControls.
            HttpRequestCachePolicy noCachePolicy = new
                 HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
            request.CachePolicy = noCachePolicy;


            // Sends the credentials of the identity the code is running as, offered with the
            // request.
            request.PreAuthenticate = true;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
            request.ContentType = "text/html";
            request.KeepAlive = false;
            response = (HttpWebResponse)request.GetResponse();

                // A non-OK status skips the read and falls through to return an empty string.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    sReader = new StreamReader(request.GetResponse().GetResponseStream());
                return sReader.ReadToEnd();
            }
            }
            catch (Exception)
            {
                // Any failure (bad URI, network or authentication error) is replaced by this
                // message naming the URL; the original exception's details are not kept.
                // GetCallbackResult catches it and shows it in the panel.
                throw new ApplicationException(String.Format("The Rss Feed: '{0}' could not be acessed.", _RssFeedUrl));
            }
            finally
            {
                //Release resources of response and reader
                if (sReader != null)
                    sReader.Close();

                if (response != null)
                    response.Close();
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Parses the effect.
        /// </summary>
        /// <param name="effect">The effect.</param>
        /// <returns></returns>
        private string ParseEffect(EffectOptions effect)
        {
            // Maps each effect to the name passed to WCCycleRssFeed. Every declared member has a
            // case, so the default is reached only by a value cast from an integer outside the
            // enum.
            switch (effect)
            {
                case EffectOptions.Cover:
                    return "cover";
                case EffectOptions.Fade:
                    return "fade";
                case EffectOptions.Scroll_Horz:
                    return "scrollHorz";
                case EffectOptions.Scroll_Vert:
                    return "scrollVert";
                case EffectOptions.Scroll_Up:
                    return "scrollUp";
                case EffectOptions.Scroll_Down:
                    return "scrollDown";
                case EffectOptions.Scroll_Left:
                    return "scrollLeft";
                case EffectOptions.Scroll_Right:
                    return "scrollRight";
                case EffectOptions.Uncover:
                    return "uncover";
                default:
                    return effect.ToString();
            }
        }
        /// <summary>
        /// Trims left to character.
        /// </summary>
        /// <param name="StringToTrim">The string to trim.</param>
        /// <param name="NumOfCharacters">The num of characters.</param>
        /// <param name="FindSpace">if set to <c>true</c> [find space].</param>
        /// <param name="MarkConcatenation">The mark concatenation.</param>
        /// <returns></returns>
        private String TrimLeft(string StringToTrim, int NumOfCharacters, bool FindSpace, string MarkConcatenation)
        {
            //if the StringB is longer than the specified number of characters
            if (StringToTrim.Length > NumOfCharacters)
            {
                //get only the specified number of elements
                string trimmedString = StringToTrim.Substring(0, NumOfCharacters);

                // The mark is added only when a space is found after index 0. For example, "The
                // quick brown fox" with 12 characters gives "The quick br"; the last space is at
                // 9, so the result is "The quick" plus the mark.
                if (FindSpace)//then find the last space and concatenate the MarkConcatenation
                {
                    int lastIndex = trimmedString.LastIndexOf(" ");

                    if (lastIndex > 0)
                    {
                        trimmedString = trimmedString.Substring(0, lastIndex) + MarkConcatenation;
                    }
                    // Without a usable space, the text is cut at the exact count and no mark is
                    // added.
                    return trimmedString;
                }
                else//don't find the space
                    return trimmedString;
            }
            else //return the originalString without changes
                return StringToTrim;

        }

        /// <summary>
        /// Removes the HTML tags from HTML.
        /// </summary>
        /// <param name="HtmlContent">The HTML content.</param>
        /// <returns></returns>
        public string HtmlToText(string HtmlContent)
        {
            if (HtmlContent == null)
                return "";
            // Removes every run from '<' to the next '>'. Only &nbsp; is decoded; other entities
            // stay. For example, "<b>Hi</b>&nbsp;there" becomes "Hi there".
            Regex exp = new Regex(@"(<){1}[^>]*(>){1}");
            return exp.Replace(HtmlContent, "").Replace("&nbsp;", " ");
        }

        
        /// <summary>
        /// Copies the current settings into the struct and serializes it without an XML
        /// declaration. This lets DatabindControls load it and treat FirstChild as the root
        /// element.
        /// </summary>
        private string SerializeThis()
        {
            WebPartProperties p;
            p.RssFeedUrl = _RssFeedUrl;
            p.TotalFeedCount = _TotalFeedCount;
            p.NoItemsDisplay = _NoItemsDisplay;
            p.DescriptionSize = _DescriptionSize;
            p.LinkInNewWindow = _LinkInNewWindow;
            p.LinkRelativeUrl = _LinkRelativeURL;
            p.DisplayDate = _DisplayDate;
            p.DisplayHeaderLink = _DisplayHeaderLink;

            XmlSerializer serializer = new XmlSerializer(typeof(WebPartProperties));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            StringWriter writer = new StringWriter();
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
            {
                serializer.Serialize(xmlWriter, p);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Field names become element names in the settings XML that the stylesheet reads, so
        /// renaming a field changes the stylesheet's input.
        /// </summary>
        [Serializable]
        [XmlRoot(ElementName = "JalvevelRssRotator")]
        public struct WebPartProperties
        {
            #region Fields

            public bool DisplayDate;
            public bool DisplayHeaderLink;
            public int DescriptionSize;
            public bool LinkInNewWindow;
            public bool LinkRelativeUrl;
            public int NoItemsDisplay;
            public string RssFeedUrl;
            public int TotalFeedCount;

            #endregion Fields
        }

        #region New methods

        /// <summary>Transforms the specified XSLT and XML and returns the results.</summary>
        /// <param name="xsl">The XSLT as a string.</param>
        /// <param name="xml">The XML as a string.</param>
        /// <returns>A string containing the results of the transform.</returns>
        public static string GetTransformResults(string xsl, string xml)
        {

            // setup the credentials and resolver needed to load external xsl resources (such as common xslt libraries
            // this also enable the use of local server paths to the file (i.e. http://foo/bar works, but so does c:/foo/bar.xsl)
            XmlUrlResolver theResolver = new XmlUrlResolver();
            // The resolver carries the credentials of the identity the code is running as.
            theResolver.Credentials = CredentialCache.DefaultCredentials;

            // load the xsl into an XmlTextReader.
            XmlTextReader xslReader = new XmlTextReader(new StringReader(xsl));
            xslReader.XmlResolver = theResolver;

            // load the xsl into the compiled transform.
            XslCompiledTransform xslt = new XslCompiledTransform();
            // The stylesheet is loaded and compiled on every call; nothing is kept between calls.
            xslt.Load(xslReader);

            // define a stream to a string that will get the results of the transform
            StringBuilder sb = new StringBuilder();
            TextWriter tw = new StringWriter(sb);


            // define a stream to the source xml
            StringReader sri = new StringReader(xml);
            using (XmlReader xri = XmlReader.Create(sri))
            {
                // define a stream to the transform results
                XmlTextWriter xwo = new XmlTextWriter(tw);

                // perform the transform
                xslt.Transform(xri, xwo);
                // The result is whatever the transform wrote into sb through the XmlTextWriter.
                xri.Close();
            }

            // return the results
            return sb.ToString();
        }
        /// <summary>Gets the XML in XHTML format.</summary>
        /// <returns>A string containing the XML in an XHTML format.</returns>
        public static string GetXmlForBrowser(string xml)
        {
            // Applies the default stylesheet, which is read from disk on each call.
            return GetTransformResults(ReadXslFileContents(), xml);
        }
        /// <summary>Gets the XSLT in text format.</summary>
        /// <returns>A string containing the contents of the XSLT.</returns>
        public static string ReadXslFileContents()
        {
            string pathToXslt = "";
            // Only the path mapping runs inside the elevated block; the file is read after it
            // ends.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                pathToXslt = HttpContext.Current.Server.MapPath("/_layouts/jalvevel.rssrotator/RssRotator.xslt");
            });

            if (!string.IsNullOrEmpty(pathToXslt))
            {
                // Reads the whole stylesheet file; an empty mapped path returns an empty string
                // instead.
                using (TextReader rdr = new StreamReader(pathToXslt))
                {
                    return rdr.ReadToEnd();
                }
            }
            return String.Empty;
        }

        #endregion

        #endregion Methods

        public class SyndicationFeed
        {
            #region Properties

            public string Copyright { get; set; }
            public string Description { get; set; }
            public List<SyndicationItem> Items { get; set; }
            public string Link { get; set; }
            public DateTime PublishDate { get; set; }
            public string Title { get; set; }

            #endregion Properties

            #region Constructors

            public SyndicationFeed()
            {
                // Items starts as an empty list, so items can be added without a null check.
                Items = new List<SyndicationItem>();
            }

            #endregion Constructors
        }

        public class SyndicationItem
        {
            #region Properties

            public string Description { get; set; }
            public string Link { get; set; }
            public DateTime PublishDate { get; set; }
            public string Title { get; set; }

            #endregion Properties
        }

        /// <summary>
        /// Persisted as a Personalizable property; each member maps to an effect name in
        /// ParseEffect.
        /// </summary>
        public enum EffectOptions
        {
            Cover,
            Fade,
            Scroll_Horz,
            Scroll_Vert,
            Scroll_Up,
            Scroll_Down,
            Scroll_Left,
            Scroll_Right,
            Uncover
        }
    }
}
