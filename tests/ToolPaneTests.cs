/*
 * Works the tool pane of the v2 example page through form posts. Each test uses its own Site, so
 * the values it applies live in a session of its own. Apply posts the changed fields, and the
 * redirected page shows what was stored. A Callback afterwards then shows the feed view built with
 * those values.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Jalvevel.SP.WP.Tests
{
    /// <summary>002's tool parts in the tool pane of the v2 example page, each test a user of its own.</summary>
    public class ToolPaneTests
    {
        /// <summary>
        /// A list feed path on the site, used once as an internal source as written and once as an
        /// external URL with BaseUrl put before it.
        /// </summary>
        private const string ListFeed = "/_layouts/listfeed.aspx?List=e41d88ab-c856-431a-aa00-920954aa1d24";

        [Fact]
        public void ShowsTheToolPartsOfThePart()
        {
            Site site = Site.V2();

            string html = site.Get("/");

            Assert.Contains("<h3 class=\"ms-ToolPartTitle\">RSS Source</h3>", html);
            // Before anything is applied, the external box holds the site's feed.xml.
            Assert.Contains("value=\"" + site.BaseUrl + "/feed.xml\" name=\"uiTxtRssExternal\"", html);
            Assert.Contains("<h3 class=\"ms-ToolPartTitle\">Custom Xsl</h3>", html);
            Assert.Contains("<input type=\"submit\" name=\"uiBtnApply\" value=\"Apply\"", html);
        }

        [Fact]
        public void AppliedRssSourceIsStoredAndShown()
        {
            Site site = Site.V2();

            // Switches the source from external to internal by removing one radio button's fields
            // and adding the other's; a radio button posts its own name as its value.
            string html = site.Apply("/", (page, fields) =>
            {
                fields.Remove("uiRbRssExternal");
                fields.Remove("uiTxtRssExternal");
                fields["uiRbRssInternal"] = "uiRbRssInternal";
                fields["uiTxtRssInternal"] = ListFeed;
                return fields;
            });
            // The page after the redirect shows the value now kept in the session.
            Assert.Contains("value=\"" + ListFeed + "\" name=\"uiTxtRssInternal\"", html);
            // The callback fetches the list feed, so the part on the next request carries the
            // applied source.
            Assert.Contains("Office closed on Friday", site.Callback("/"));

            html = site.Apply("/", (page, fields) =>
            {
                fields.Remove("uiRbRssInternal");
                fields.Remove("uiTxtRssInternal");
                fields["uiRbRssExternal"] = "uiRbRssExternal";
                fields["uiTxtRssExternal"] = site.BaseUrl + ListFeed;
                return fields;
            });
            // After switching back to external, the internal box is rendered disabled.
            Assert.Contains("name=\"uiTxtRssInternal\" id=\"uiTxtRssInternal\" disabled=\"true\"", html);
            Assert.Contains("Welcome to the team portal", site.Callback("/"));
        }

        [Fact]
        public void AppliedXslRendersThePartUntilCleared()
        {
            Site site = Site.V2();
            string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\">" +
                "<ul class=\"custom\"><xsl:for-each select=\"//item\"><li><xsl:value-of select=\"title\"/></li></xsl:for-each></ul>" +
                "</xsl:template></xsl:stylesheet>";

            // The XSL box's name is read from the page, not written in the test.
            site.Apply("/", (page, fields) => { fields[XslBox(page)] = xsl; return fields; });
            string[] result = site.Callback("/").Split('¤');

            Assert.Contains("<ul class=\"custom\"><li>Harbour bridge reopens</li>", result[0]);
            // The second piece of the callback result is the XML that the XSL was given.
            Assert.StartsWith("<JalvevelRssRotator", result[1]);

            site.Apply("/", (page, fields) => { fields[XslBox(page)] = ""; return fields; });
            // An empty XSL brings back the default slide view.
            Assert.Contains("<div class=\"rssrotatorslides\">", site.Callback("/"));
        }

        [Fact]
        public void ShowRawXmlHoldsTheXmlThatTheXslGets()
        {
            // Chromium is used so that the raw XML box is read from the DOM after the page's
            // scripts have run.
            string dom = Site.V2().Chromium("/");

            // The raw XML is HTML-encoded. It has a JalvevelRssRotator root that holds settings
            // such as NoItemsDisplay 2 ahead of the feed's rss element.
            Assert.Matches("<textarea id=\"uiLitRawXml\"[^>]*>&lt;JalvevelRssRotator .*&lt;NoItemsDisplay&gt;2&lt;/NoItemsDisplay&gt;.*&lt;rss version=\"2.0\"&gt;", dom);
        }

        private static string XslBox(string html)
        {
            // Takes the name of the first textarea that has a name attribute; with none, the
            // result is an empty string.
            return Regex.Match(html, "<textarea [^>]*name=\"([^\"]*)\"").Groups[1].Value;
        }
    }
}
