/*
 * Checks two RssRotator helpers directly, with no site running: HtmlToText on markup and on null,
 * and the static GetTransformResults applying an XSL string to an XML string.
 */
using Jalvevel.SP.WP;
using Xunit;

namespace Jalvevel.SP.WP.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HtmlToTextStripsTagsAndTurnsNonBreakingSpacesIntoSpaces()
        {
            RssRotator rotator = new RssRotator();
            // Tags are dropped without leaving a space, and the &nbsp; entity becomes a plain
            // space.
            Assert.Equal("Bridge reopens today", rotator.HtmlToText("<p>Bridge <b>reopens</b>&nbsp;today</p>"));
            Assert.Equal("", rotator.HtmlToText(null));
        }

        [Fact]
        public void GetTransformResultsAppliesTheXslToTheXml()
        {
            string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:template match=\"/\"><ul><xsl:for-each select=\"//item\"><li><xsl:value-of select=\"title\"/></li></xsl:for-each></ul></xsl:template>" +
                "</xsl:stylesheet>";
            string xml = "<rss><channel><item><title>One</title></item><item><title>Two</title></item></channel></rss>";

            // The output is compared whole, so it must carry no XML declaration.
            Assert.Equal("<ul><li>One</li><li>Two</li></ul>", RssRotator.GetTransformResults(xsl, xml));
        }
    }
}
