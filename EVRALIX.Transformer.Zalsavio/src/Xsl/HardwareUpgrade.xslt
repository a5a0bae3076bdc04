<?xml version="1.0" encoding="utf-8"?>
<!-- Report of the hardware (CLCs, transceivers, implants) of the configuration. Input: TwoDocs
     holding the ConfigBag, the signal type definitions, the product definition and Definitions. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:template match="/TwoDocs">
    <xsl:variable name="title" select="Definitions/Report[@name='HardwareUpgrade']/@title"/>
    <html>
      <head><title><xsl:value-of select="$title"/></title></head>
      <body>
        <h1><xsl:value-of select="$title"/></h1>
        <table border="1">
          <tr><th>CLC</th><th>Model</th><th>Serial</th><th>Transceivers</th><th>Implants</th></tr>
          <xsl:for-each select="ConfigBag//Clcs/ConfigClc">
            <tr>
              <td><xsl:value-of select="Name"/></td>
              <td><xsl:value-of select="Model"/></td>
              <td><xsl:value-of select="Serial"/></td>
              <td><xsl:for-each select="Trxs/ConfigTrx"><xsl:value-of select="Serial"/><xsl:text> </xsl:text></xsl:for-each></td>
              <td><xsl:for-each select="Implants/ConfigImplant"><xsl:value-of select="Serial"/><xsl:text> </xsl:text></xsl:for-each></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
