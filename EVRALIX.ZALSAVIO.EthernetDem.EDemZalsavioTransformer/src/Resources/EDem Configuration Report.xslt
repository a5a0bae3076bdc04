<?xml version="1.0" encoding="utf-8"?>
<!-- eDEM configuration report, plainest working form. Input: <param><EdemConfigBag/><product definition/></param>
     (ResourceXslTransformer). One table per eDEM: its implants with model name from the product definition,
     receivers and channels. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:key name="implantInfo" match="ImplantInfo" use="@Model"/>
  <xsl:template match="/param">
    <html>
      <head><title>eDEM Configuration Report</title></head>
      <body>
        <h1>eDEM Configuration Report</h1>
        <p>Configuration version <xsl:value-of select="EdemConfigBag/@Version"/></p>
        <xsl:for-each select="EdemConfigBag/Edems/ConfigEdem">
          <h2>eDEM <xsl:value-of select="@Name"/> (model <xsl:value-of select="@Model"/>, serial <xsl:value-of select="@Serial"/>)</h2>
          <table border="1">
            <tr><th>Implant</th><th>Model</th><th>Serial</th><th>Receivers</th><th>Channels</th></tr>
            <xsl:for-each select="Implants/ConfigImplant">
              <tr>
                <td><xsl:value-of select="@Name"/></td>
                <td><xsl:value-of select="key('implantInfo', @Model)/@ModelName"/> (<xsl:value-of select="@Model"/>)</td>
                <td><xsl:value-of select="@Serial"/></td>
                <td><xsl:for-each select="Rxs/ConfigRx"><xsl:value-of select="@Model"/>/<xsl:value-of select="@Serial"/><xsl:text> </xsl:text></xsl:for-each></td>
                <td>
                  <xsl:for-each select="Channels/ConfigChannel">
                    <div><xsl:for-each select="@*"><xsl:value-of select="name()"/>=<xsl:value-of select="."/><xsl:text> </xsl:text></xsl:for-each></div>
                  </xsl:for-each>
                </td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
