<?xml version="1.0" encoding="utf-8"?>
<!--
  Compliance report XML to CSV: a header line, then one line per machine (non-compliant, compliant,
  unvalidated). The parameter product, when given, keeps the machines whose productName or
  componentName equals it (the service passes lower-case product names, VDA by component).
  Every field is quoted, with quotes doubled; lines end in CRLF.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="product" select="''"/>

  <xsl:template match="/">
    <xsl:text>"Status","Host Name","IPv4 Address","Product","Component","Version","LTSR Version","OS Name","OS Version","Updates","Error"&#13;&#10;</xsl:text>
    <xsl:apply-templates select="complianceReportXml/*/*[@componentName][$product = '' or @productName = $product or @componentName = $product]"/>
  </xsl:template>

  <xsl:template match="nonCompliantMachine|compliantMachine|unvalidatedMachine">
    <xsl:variable name="status">
      <xsl:choose>
        <xsl:when test="self::nonCompliantMachine">NonCompliant</xsl:when>
        <xsl:when test="self::compliantMachine">Compliant</xsl:when>
        <xsl:otherwise>Unknown</xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:variable name="updates">
      <xsl:for-each select="update">
        <xsl:if test="position() &gt; 1">; </xsl:if>
        <xsl:value-of select="."/>
      </xsl:for-each>
    </xsl:variable>
    <xsl:call-template name="field"><xsl:with-param name="value" select="$status"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@hostName"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@ipv4Address"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@productName"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@componentName"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@version"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@ltsrProductVersion"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@osName"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="@osVersion"/></xsl:call-template>
    <xsl:call-template name="field"><xsl:with-param name="value" select="$updates"/></xsl:call-template>
    <xsl:call-template name="field">
      <xsl:with-param name="value" select="error"/>
      <xsl:with-param name="end" select="'&#13;&#10;'"/>
    </xsl:call-template>
  </xsl:template>

  <xsl:template name="field">
    <xsl:param name="value"/>
    <xsl:param name="end" select="','"/>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="quote"><xsl:with-param name="text" select="string($value)"/></xsl:call-template>
    <xsl:text>"</xsl:text>
    <xsl:value-of select="$end"/>
  </xsl:template>

  <xsl:template name="quote">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, '&quot;')">
        <xsl:value-of select="substring-before($text, '&quot;')"/>
        <xsl:text>""</xsl:text>
        <xsl:call-template name="quote"><xsl:with-param name="text" select="substring-after($text, '&quot;')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
