<?xml version="1.0" encoding="utf-8"?>
<!-- eDEM implant health check report, plainest working form. Input: <param><EdemConfigBag/><product definition/></param>
     (ResourceXslTransformer). One row per implant: whether the product definition knows its model, its battery
     limits, its enabled channels and receivers. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:key name="implantInfo" match="ImplantInfo" use="@Model"/>
  <xsl:template match="/param">
    <html>
      <head><title>eDEM Implant Health Check Report</title></head>
      <body>
        <h1>eDEM Implant Health Check Report</h1>
        <table border="1">
          <tr><th>eDEM</th><th>Implant</th><th>Serial</th><th>Known model</th><th>Min. battery voltage</th><th>Battery warranty days</th><th>Enabled channels</th><th>Receivers</th></tr>
          <xsl:for-each select="EdemConfigBag/Edems/ConfigEdem/Implants/ConfigImplant">
            <xsl:variable name="info" select="key('implantInfo', @Model)"/>
            <tr>
              <td><xsl:value-of select="../../@Name"/></td>
              <td><xsl:value-of select="@Name"/></td>
              <td><xsl:value-of select="@Serial"/></td>
              <td><xsl:choose><xsl:when test="$info">yes</xsl:when><xsl:otherwise>no</xsl:otherwise></xsl:choose></td>
              <td><xsl:value-of select="$info/@MinBatteryVoltage"/></td>
              <td><xsl:value-of select="$info/@BatteryWarrantyDays"/></td>
              <td><xsl:value-of select="count(Channels/ConfigChannel[@EnableChannel='true'])"/></td>
              <td><xsl:value-of select="count(Rxs/ConfigRx)"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
