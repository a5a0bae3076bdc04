<?xml version="1.0" encoding="utf-8"?>
<!-- Report of the data sources (implants and their channels) of the configuration. Input: TwoDocs
     holding the ConfigBag, the signal type definitions, the product definition and Definitions. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:template match="/TwoDocs">
    <xsl:variable name="title" select="Definitions/Report[@name='DataSourceChanged']/@title"/>
    <html>
      <head><title><xsl:value-of select="$title"/></title></head>
      <body>
        <h1><xsl:value-of select="$title"/></h1>
        <xsl:for-each select="ConfigBag//Implants/ConfigImplant">
          <h2><xsl:value-of select="Name"/> (<xsl:value-of select="Model"/>&#160;<xsl:value-of select="Serial"/>)</h2>
          <table border="1">
            <tr><th>Channel</th><th>Description</th><th>Enabled</th><th>Rate</th></tr>
            <xsl:for-each select="Channels/ConfigChannel">
              <tr>
                <td><xsl:value-of select="ChannelId"/></td>
                <td><xsl:value-of select="Description"/></td>
                <td><xsl:value-of select="EnableChannel"/></td>
                <td><xsl:value-of select="SampRateUser"/></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
