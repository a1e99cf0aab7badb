/*
 * Turns an RSS feed into a rotating list of headlines in a SharePoint web part.
 * CreateChildControls builds the control tree with LoadControls, then DatabindControls loads the
 * feed through an XmlDataSource and binds its first items to a Repeater.
 * uiRptDisplay_ItemDataBound turns each item into an HTML div and records it in the shared
 * _SyndicationFeed. Only when binding finishes does _IsControlsLoad become true. That flag decides
 * whether scripts and the title are set up and whether Render emits the client call to
 * CycleRssFeed; otherwise an error label is shown.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using System.ComponentModel;

using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Jalvevel.SP.WP
{
    [Guid("81d870d6-80a1-4b5e-a461-624201d94110")]
    public class RssRotator : WebPart
    {

        /// <summary>
        /// ParseEffect turns each member into the effect name passed to CycleRssFeed, for example
        /// Scroll_Horz becomes "scrollHorz".
        /// </summary>
        public enum EffectOptions : int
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
        };


        Panel uiPnlMainContainer = new Panel();
        Label uiLblMessageDisplay = new Label();
        Repeater uiRptDisplay = new Repeater();
        XmlDataSource uiXmlDataSource = new XmlDataSource();
        /// <summary>
        /// Holds the whole loaded feed; DatabindControls reads the channel title from it after
        /// binding.
        /// </summary>
        XmlDocument _RssXMLDocument = null;
        HtmlGenericControl divContainer = new HtmlGenericControl("div");

        /// <summary>
        /// Collects the channel title and link plus one item per bound repeater row;
        /// SetWebpartSetting reads the title and link from here.
        /// </summary>
        private SyndicationFeed _SyndicationFeed = new SyndicationFeed();

        private string _RssFeedUrl = "http://newsfeed.example/rss.market.asp";

        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter the URL for the Rss feed."),
        WebDisplayName("Rss Feed URL:")]
        public string RssFeedUrl
        {
            get { return _RssFeedUrl; }
            set { _RssFeedUrl = value; }
        }

        /// <summary>
        /// Kept as a string and read with int.Parse in DatabindControls; a non-numeric value throws
        /// there, and the catch in CreateChildControls then shows the error label.
        /// </summary>
        private string _NoToShow = "5";
        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter the number of items to show."),
        WebDisplayName("No to Show:")]
        public string NoToShow
        {
            get { return _NoToShow; }
            set { _NoToShow = value; }
        }

        private EffectOptions _Effect = EffectOptions.Fade;
        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter transition effects."),
        WebDisplayName("Effect:")]
        public EffectOptions Effect
        {
            get { return _Effect; }
            set { _Effect = value; }
        }

        /// <summary>
        /// This and the two timing properties below are written as plain numbers into the script
        /// call built in Render.
        /// </summary>
        private int _DelayTime = 0;
        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter initial delay (milliseconds)."),
        WebDisplayName("Initial delay (msec):")]
        public int DelayTime
        {
            get { return _DelayTime; }
            set { _DelayTime = value; }
        }

        private int _TransitionTime = 4000;
        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter transitions delay (milliseconds)."),
        WebDisplayName("Transition delay (msec):")]
        public int TransitionTime
        {
            get { return _TransitionTime; }
            set { _TransitionTime = value; }
        }

        private int _TransitionSpeed = 1000;
        [Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("Please enter transitions speed (milliseconds)."),
        WebDisplayName("Transition speed (msec):")]
        public int TransitionSpeed
        {
            get { return _TransitionSpeed; }
            set { _TransitionSpeed = value; }
        }

        /// <summary>
        /// Set to true only as the last step of DatabindControls, so any exception before that
        /// leaves it false.
        /// </summary>
        private bool _IsControlsLoad = false;

        public RssRotator()
        {
            // Marks all properties as exportable, including the user-personalized ones.
            ExportMode = WebPartExportMode.All;
        }

        protected override void CreateChildControls()
        {
            // Runs before binding so the XmlDataSource is in the tree when the Repeater looks it
            // up by DataSourceID.
            LoadControls();
            try
            {
                DatabindControls();
            }
            catch (Exception)
            {
                // Any failure ends up here, including a bad URL, a non-numeric count or a feed
                // with no channel title; _IsControlsLoad stays false, so the branch below shows
                // the message.
                uiRptDisplay.Visible = false;
            }

            if (!_IsControlsLoad)
            {
                uiLblMessageDisplay.Text = "Error displaying the RSS";
                uiPnlMainContainer.Controls.Add(uiLblMessageDisplay);
                base.CreateChildControls();
            }
            else
            {
                RegisterScripts();
                SetWebpartSetting();

                base.CreateChildControls();
            }
        }

        private void SetWebpartSetting()
        {
            // The part's title becomes the feed's channel title, and its title link points at the
            // feed URL.
            this.Title = _SyndicationFeed.Title;
            this.TitleUrl = _SyndicationFeed.Link;
        }

        private void RegisterScripts()
        {
            ClientScriptManager oClientScriptManager = Page.ClientScript;

            // The check keeps a second instance on the same page from adding the script include
            // again.
            if (!oClientScriptManager.IsClientScriptIncludeRegistered("jquery-1.3.2"))
            {
                oClientScriptManager.RegisterClientScriptInclude(GetType(),
                    "jquery-1.3.2", "/_layouts/jalvevel.rssrotator/jquery-1.3.2.js");
            }
            if (!oClientScriptManager.IsClientScriptIncludeRegistered("jquery.cycle.all.js"))
            {
                oClientScriptManager.RegisterClientScriptInclude(GetType(),
                    "jcycle", "/_layouts/jalvevel.rssrotator/jquery.cycle.all.js");
            }
            if (!oClientScriptManager.IsClientScriptIncludeRegistered("rssrotator.js"))
            {
                oClientScriptManager.RegisterClientScriptInclude(GetType(),
                    "rssrotator", "/_layouts/jalvevel.rssrotator/rssrotator.js");
            }
            // Adds the stylesheet link to the page head; this needs the page to have a server-side
            // head element.
            HtmlHead head = Page.Header;
            HtmlLink cssLink = new HtmlLink();
            cssLink.Attributes.Add("rel", "stylesheet");
            cssLink.Attributes.Add("type", "text/css");
            cssLink.Href = "/_layouts/jalvevel.rssrotator/rssrotator.css";
            head.Controls.Add(cssLink);
        }

        /// <summary>
        /// Writes the container panel, then, only after a successful bind, a ready handler that
        /// starts the rotation.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            uiPnlMainContainer.RenderControl(writer);
            if (_IsControlsLoad)
            {
                // Uses the panel's ClientID so each instance rotates its own container. With the
                // defaults this emits CycleRssFeed('<id>', 0, 4000, 1000,'fade').
                writer.Write("<script type=\"text/javascript\" language=\"javascript\">" +
                    "$(document).ready(function() {CycleRssFeed('" +
                    uiPnlMainContainer.ClientID + "', " + DelayTime + ", " + TransitionTime
                    + ", " + TransitionSpeed + ",'" + ParseEffect(_Effect) + "');});</script>");
            }
        }

        private void LoadControls()
        {
            uiPnlMainContainer.ID = "RssFeedContainer";
            uiPnlMainContainer.CssClass = "rssrotatorcontainer";
            uiPnlMainContainer.Controls.Add(uiXmlDataSource);
            uiPnlMainContainer.Controls.Add(uiRptDisplay);
            uiXmlDataSource.ID = "uiXmlDataSource";
            uiRptDisplay.DataSourceID = uiXmlDataSource.ID;
            this.Controls.Add(uiPnlMainContainer);

        }

        private void DatabindControls()
        {
            // Limits the data source to the first N items; for example, "5" gives
            // rss/channel/item[position()<=5].
            uiXmlDataSource.XPath = string.Format("rss/channel/item[position()<={0}]", int.Parse(NoToShow));
            Uri feedUri;
            // Only absolute http or https URLs pass; anything else throws before any download is
            // tried.
            if (!Uri.TryCreate(RssFeedUrl, UriKind.Absolute, out feedUri) || (feedUri.Scheme != Uri.UriSchemeHttp && feedUri.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("The Rss Feed URL must be an http or https address.");
            }
            uiXmlDataSource.DataFile = RssFeedUrl;
            // Loads the feed document from DataFile.
            _RssXMLDocument = uiXmlDataSource.GetXmlDocument();
            // The handler must be attached before DataBind so it runs for every row.
            uiRptDisplay.ItemDataBound += uiRptDisplay_ItemDataBound;
            // Every row gets a Literal with ID ItemTemplateContent, which the handler fills in
            // after the row is bound.
            uiRptDisplay.ItemTemplate = new RepeaterItemTemplate("");
            uiRptDisplay.DataBind();

            // If the feed has no channel title, SelectSingleNode returns null and this line throws
            // after the rows are already bound.
            _SyndicationFeed.Title = _RssXMLDocument.SelectSingleNode("rss/channel/title").InnerText;
            _SyndicationFeed.Link = RssFeedUrl;

            _IsControlsLoad = true;
        }

        void uiRptDisplay_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            // Header, footer and separator rows carry no feed item and are skipped.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                System.Xml.XPath.IXPathNavigable xmlElement = e.Item.DataItem as System.Xml.XPath.IXPathNavigable;
                System.Xml.XPath.XPathNavigator nav = xmlElement.CreateNavigator();
                SyndicationItem syndicationFeedItem = new SyndicationItem();
                // The rows come from an XmlDocument, so the navigator's underlying object is the
                // item's XmlElement.
                XmlElement element = nav.UnderlyingObject as XmlElement;
                // The null-conditional operator leaves the field null when the child element is
                // missing.
                syndicationFeedItem.Title = element.SelectSingleNode("title")?.InnerText;
                DateTime publishDate;
                // An absent or unparsable pubDate leaves PublishDate at its default, and the
                // output then shows no date. A parsed DateTime becomes a DateTimeOffset through
                // implicit conversion.
                if (DateTime.TryParse(element.SelectSingleNode("pubDate")?.InnerText, out publishDate))
                {
                    syndicationFeedItem.PublishDate = publishDate;
                }
                syndicationFeedItem.Description = element.SelectSingleNode("description")?.InnerText;
                syndicationFeedItem.Link = element.SelectSingleNode("link")?.InnerText;
                _SyndicationFeed.Items.Add(syndicationFeedItem);

                // The link and title are HTML-encoded before they go into the markup. The date
                // uses the "dd MMM yyyy" pattern, or is left empty when it still has the default
                // value.
                string rssText = string.Format("<div class=\"rssrotatoritem\"><a href=\"http://itemhost.example{0}\" target=\"_new\"><b>{1}</b></a> - <i>{2}</i></div>{3}",
                    HttpUtility.HtmlEncode(syndicationFeedItem.Link), HttpUtility.HtmlEncode(syndicationFeedItem.Title),
                    syndicationFeedItem.PublishDate == default(DateTimeOffset) ? string.Empty : syndicationFeedItem.PublishDate.ToString("dd MMM yyyy"), System.Environment.NewLine);

                // Finds the Literal created by RepeaterItemTemplate.InstantiateIn; the cast
                // depends on that ID matching.
                Literal litContent = (Literal)e.Item.FindControl("ItemTemplateContent");
                litContent.Text = rssText;
            }
        }

        /// <summary>
        /// Adds a single Literal with a fixed ID to each repeater row; the only shown use passes an
        /// empty initial text.
        /// </summary>
        private class RepeaterItemTemplate : ITemplate
        {
            string _InitialValue = string.Empty;
            public RepeaterItemTemplate(string initValue)
            {
                _InitialValue = initValue;
            }

            public void InstantiateIn(Control container)
            {
                Literal litContent = new Literal();
                litContent.ID = "ItemTemplateContent";
                litContent.Text = _InitialValue;
                container.Controls.Add(litContent);
            }
        }


        /// <summary>
        /// Maps each listed effect to its lowercase camel-case name. A value outside the enum, such
        /// as a cast integer, falls back to its ToString() form.
        /// </summary>
        private string ParseEffect(EffectOptions effect)
        {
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
        /// A plain holder for feed data; the constructor creates Items so rows can be added to it
        /// straight away.
        /// </summary>
        public class SyndicationFeed
        {
            private string _Title;
            private string _Link;
            private string _Description;
            private string _Copyright;
            private DateTimeOffset _PublishDate;
            private List<SyndicationItem> _Items;

            public SyndicationFeed()
            {
                Items = new List<SyndicationItem>();
            }

            public string Title
            {
                get { return _Title; }
                set { _Title = value; }
            }
            public string Link
            {
                get { return _Link; }
                set { _Link = value; }
            }
            public string Description
            {
                get { return _Description; }
                set { _Description = value; }
            }
            public string Copyright
            {
                get { return _Copyright; }
                set { _Copyright = value; }
            }
            public DateTimeOffset PublishDate
            {
                get { return _PublishDate; }
                set { _PublishDate = value; }
            }
            public List<SyndicationItem> Items
            {
                get { return _Items; }
                set { _Items = value; }
            }
        }

        /// <summary>
        /// One feed entry, filled per row in uiRptDisplay_ItemDataBound; a PublishDate equal to
        /// default(DateTimeOffset) means no date was read.
        /// </summary>
        public class SyndicationItem
        {
            private string _Title;
            private string _Link;
            private string _Description;
            private DateTimeOffset _PublishDate;

            public string Title
            {
                get { return _Title; }
                set { _Title = value; }
            }
            public string Link
            {
                get { return _Link; }
                set { _Link = value; }
            }
            public string Description
            {
                get { return _Description; }
                set { _Description = value; }
            }
            public DateTimeOffset PublishDate
            {
                get { return _PublishDate; }
                set { _PublishDate = value; }
            }
        }

    }

}
