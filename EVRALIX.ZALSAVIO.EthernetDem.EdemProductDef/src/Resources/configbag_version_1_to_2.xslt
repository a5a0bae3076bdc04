<?xml version="1.0" encoding="utf-8"?>
<!-- Upgrades a version 1 EdemConfigBag or InventoryBag to version 2: the document is copied, the root's Version becomes 2. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" />
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
    </xsl:copy>
  </xsl:template>
  <xsl:template match="/*/@Version">
    <xsl:attribute name="Version">2</xsl:attribute>
  </xsl:template>
</xsl:stylesheet>
