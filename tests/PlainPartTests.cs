/*
 * Drives the plain part of the v1 example site over HTTP and through headless Chromium. Each test
 * takes its own Site. Tests that need other settings write their own page into the site's folder,
 * with the part's properties as tag attributes, plus any feed file they need.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Jalvevel.SP.WP.Tests
{
    /// <summary>001: the plain ASP.NET web part on the v1 example site.</summary>
    public class PlainPartTests
    {
        [Fact]
        public void ShowsTheFirstNoToShowItemsUnderTheFeedsTitle()
        {
            string html = Site.V1().Get("/");

            Assert.Contains("<h2>Jalvevel sample news</h2>", html);
            // Each item is a div holding the title linked into a new window and the date in
            // italics; the ampersand in the next title comes out HTML-encoded.
            Assert.Contains("<div class=\"rssrotatoritem\"><a href=\"http://itemhost.example/news/1\" target=\"_new\"><b>Harbour bridge reopens</b></a> - <i>12 Dec 2026</i></div>", html);
            Assert.Contains("<b>New bus route &amp; timetable</b></a> - <i>10 Dec 2026</i>", html);
            Assert.DoesNotContain("Winter market opens", html);
        }

        [Fact]
        public void BrokenUntitledOrLocalFeedsShowTheErrorMessage()
        {
            Site site = Site.V1();
            string rss = "<rss><channel><title>Local</title><item><title>Local item</title></item></channel></rss>";
            // Three sources that must each fail: an address the feed can't be fetched from, a feed
            // with no channel title, and the file-system path that AddFile returns.
            string[] urls = { "http://127.0.0.1:9/feed.xml", site.BaseUrl + "/untitled.xml", site.AddFile("local.xml", rss) };
            // This file is written after its URL is built; it only has to exist by the time the
            // page is requested.
            site.AddFile("untitled.xml", rss.Replace("<title>Local</title>", ""));

            for (int i = 0; i < urls.Length; i++)
            {
                string html = site.Get(site.AddPage("broken" + i, "RssFeedUrl=\"" + urls[i] + "\""));

                Assert.Contains("<span>Error displaying the RSS</span>", html);
                Assert.DoesNotContain("Local item", html);
            }
        }

        [Fact]
        public void ShowsItemsWithoutLinkOrReadableDate()
        {
            Site site = Site.V1();
            site.AddFile("sparse.xml", "<rss><channel><title>Sparse</title><item><title>Undated</title></item>" +
                "<item><title>Eastern</title><link>/e</link><pubDate>Tue, 10 Jun 2003 04:00:00 EST</pubDate></item></channel></rss>");

            string html = site.Get(site.AddPage("sparse", "RssFeedUrl=\"" + site.BaseUrl + "/sparse.xml\""));

            // With no link, the item points at the bare item host, and with no pubDate the italic
            // date stays empty.
            Assert.Contains("<a href=\"http://itemhost.example\" target=\"_new\"><b>Undated</b></a> - <i></i>", html);
            // A relative link gets the host put before it, and a date given in the EST zone is
            // shown empty.
            Assert.Contains("<a href=\"http://itemhost.example/e\" target=\"_new\"><b>Eastern</b></a> - <i></i>", html);
        }

        [Fact]
        public void RotatesTheItemsWithItsEffectAndTimes()
        {
            Site site = Site.V1();
            // The page script starts the cycle on the container named after the part's ID
            // "rotator", passing the fade effect and its timing values.
            Assert.Contains("CycleRssFeed('rotator_RssFeedContainer', 0, 4000, 1000,'fade');", site.Get("/"));

            string dom = site.Chromium("/");

            // The Cycle plugin stacks the items and shows one at a time.
            Assert.Equal(3, Regex.Matches(dom, "class=\"rssrotatoritem\" style=\"position: absolute;").Count);
            Assert.Single(Regex.Matches(dom, "class=\"rssrotatoritem\" style=\"[^\"]*display: block;"));
        }
    }
}
