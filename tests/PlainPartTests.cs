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
            Assert.Contains("<div class=\"rssrotatoritem\"><a href=\"http://itemhost.example/news/1\" target=\"_new\"><b>Harbour bridge reopens</b></a> - <i>12 Dec 2026</i></div>", html);
            Assert.Contains("<b>New bus route &amp; timetable</b></a> - <i>10 Dec 2026</i>", html);
            Assert.DoesNotContain("Winter market opens", html);
        }

        [Fact]
        public void RotatesTheItemsWithItsEffectAndTimes()
        {
            Site site = Site.V1();
            Assert.Contains("CycleRssFeed('rotator_RssFeedContainer', 0, 4000, 1000,'fade');", site.Get("/"));

            string dom = site.Chromium("/");

            // The Cycle plugin stacks the items and shows one at a time.
            Assert.Equal(3, Regex.Matches(dom, "class=\"rssrotatoritem\" style=\"position: absolute;").Count);
            Assert.Single(Regex.Matches(dom, "class=\"rssrotatoritem\" style=\"[^\"]*display: block;"));
        }
    }
}
