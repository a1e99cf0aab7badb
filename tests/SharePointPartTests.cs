/*
 * Checks the SharePoint part of the v2 example site. Its page first shows a loading text and then
 * gets the feed's HTML from a callback. The callback result is split on '¤', and its first piece
 * is the rendered view. Tests that need other property values write pages of their own.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Jalvevel.SP.WP.Tests
{
    /// <summary>002: the SharePoint web part on the v2 example site, and on pages of the tests' own.</summary>
    public class SharePointPartTests
    {
        [Fact]
        public void CallbackRendersTheFeedInSlidesWithTheDefaultView()
        {
            Site site = Site.V2();
            Assert.Contains("Loading ...", site.Get("/"));

            string result = site.Callback("/").Split('¤')[0];

            // PB_TotalFeedCount 4 in slides of PC_NoItemsDisplay 2, titles linked, dates shown.
            Assert.Equal(2, Regex.Matches(result, "<div class=\"rssrotatorslide\"><div class=\"rssrotatoritem\">.*?</div></div><div class=\"rssrotatoritem\">").Count);
            // In the default view the item link is written as the feed gives it, with no target
            // attribute.
            Assert.Contains("<a href=\"/news/4\">Winter market opens</a>", result);
            Assert.Contains("<div class=\"rssrotatordate\">Sat, 12 Dec 2026 09:00:00 GMT</div>", result);
            Assert.DoesNotContain("Park lights", result);
        }

        [Fact]
        public void DefaultViewFollowsTheOtherSettingsWithCachingOn()
        {
            Site site = Site.V2();
            string page = site.AddPage("settings", "PA_RssFeedUrl=\"" + site.BaseUrl + "/feed.xml\" PB_TotalFeedCount=\"1\" " +
                "PFD_DisplayHeaderLink=\"true\" PE_LinkInNewWindow=\"true\" PD_DescriptionSize=\"10\" PK_DataCache=\"60\"");

            string result = site.Callback(page).Split('¤')[0];

            // Only one item is shown, and its link opens in a new window.
            Assert.Contains("<a href=\"/news/1\" target=\"_blank\">Harbour bridge reopens</a>", result);
            // PD_DescriptionSize 10 cuts the description to its first ten characters.
            Assert.Contains("<div class=\"rssrotatordescription\">The bridge</div>", result);
            Assert.DoesNotContain("rssrotatordate", result);
            Assert.DoesNotContain("Library extends hours", result);
        }

        [Fact]
        public void RotatesTheSlidesInTheBrowser()
        {
            Site site = Site.V2();
            // The slides cycle with the scrollUp effect, through a different script function than
            // the v1 part uses.
            Assert.Contains("WCCycleRssFeed('rotator_RssFeedContainer', 0, 4000, 1000, 'scrollUp');", site.Get("/"));

            string dom = site.Chromium("/");

            // The Cycle plugin stacks both slides.
            Assert.Equal(2, Regex.Matches(dom, "class=\"rssrotatorslide\" style=\"position: absolute;").Count);
        }

        [Fact]
        public void UnreachableFeedShowsTheErrorMessage()
        {
            Site site = Site.V2();

            string result = site.Callback(site.AddPage("unreachable", "PA_RssFeedUrl=\"http://127.0.0.1:9/feed.xml\""));

            // The error names the feed URL and shows in red inside the part.
            Assert.Contains("<span style=\"color:Red;\">Error loading webpart: The Rss Feed: 'http://127.0.0.1:9/feed.xml' could not be acessed.", result);
        }

        [Fact]
        public void InternalFeedIsFetchedFromTheCurrentSite()
        {
            Site site = Site.V2();

            // With PEE_LinkRelativeURL set, the feed URL is a path on the current site.
            string page = site.AddPage("internal", "PEE_LinkRelativeURL=\"true\" PA_RssFeedUrl=\"/feed.xml\"");

            Assert.Contains("Harbour bridge reopens", site.Callback(page));
            // The same holds when the page is requested with a view query value.
            Assert.Contains("Harbour bridge reopens", site.Callback(page + "?view=1"));
        }
    }
}
