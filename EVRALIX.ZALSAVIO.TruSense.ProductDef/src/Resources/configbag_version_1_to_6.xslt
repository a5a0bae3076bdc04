<?xml version="1.0" encoding="utf-8"?>
<!-- Upgrades a ConfigBag to version 6: everything is copied as it is, the root's Version
     (attribute or element) becomes the attribute Version="6". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()"/></xsl:copy>
  </xsl:template>
  <xsl:template match="/ConfigBag">
    <xsl:copy>
      <xsl:apply-templates select="@*[name() != 'Version']"/>
      <xsl:attribute name="Version">6</xsl:attribute>
      <xsl:apply-templates select="node()[name() != 'Version']"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
