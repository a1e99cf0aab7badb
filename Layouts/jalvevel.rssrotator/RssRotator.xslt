<?xml version="1.0" encoding="utf-8"?>
<!-- The default view of the RSS rotator web part. Its input is the part's settings
     (JalvevelRssRotator) holding the feed (rss/channel/item): one slide for each NoItemsDisplay items. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:variable name="settings" select="/JalvevelRssRotator"/>
  <xsl:variable name="size" select="$settings/NoItemsDisplay"/>

  <xsl:template match="/">
    <div class="rssrotatorslides">
      <xsl:for-each select="$settings/rss/channel/item[(position() - 1) mod $size = 0]">
        <div class="rssrotatorslide">
          <xsl:apply-templates select=". | following-sibling::item[position() &lt; $size]"/>
        </div>
      </xsl:for-each>
    </div>
  </xsl:template>

  <xsl:template match="item">
    <div class="rssrotatoritem">
      <div class="rssrotatortitle">
        <xsl:choose>
          <xsl:when test="$settings/DisplayHeaderLink = 'true'">
            <a href="{link}">
              <xsl:if test="$settings/LinkInNewWindow = 'true'">
                <xsl:attribute name="target">_blank</xsl:attribute>
              </xsl:if>
              <xsl:value-of select="title"/>
            </a>
          </xsl:when>
          <xsl:otherwise>
            <xsl:value-of select="title"/>
          </xsl:otherwise>
        </xsl:choose>
      </div>
      <xsl:if test="$settings/DisplayDate = 'true'">
        <div class="rssrotatordate"><xsl:value-of select="pubDate"/></div>
      </xsl:if>
      <xsl:if test="string(description)">
        <div class="rssrotatordescription"><xsl:value-of select="substring(description, 1, $settings/DescriptionSize)"/></div>
      </xsl:if>
    </div>
  </xsl:template>
</xsl:stylesheet>
