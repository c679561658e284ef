<?xml version="1.0" encoding="utf-8"?>
<!--
  Compliance report XML to a single HTML page: the summary, the products, the machines grouped as
  non-compliant, compliant and unvalidated (with their updates and errors) and the update packages.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes" doctype-system="about:legacy-compat"/>
  <xsl:key name="package" match="package" use="@id"/>
  <xsl:variable name="components" select="/complianceReportXml/componentDefinitions/*"/>

  <xsl:template match="/complianceReportXml">
    <html>
      <head>
        <title>LTSR Compliance Report</title>
        <style type="text/css">
          body { font-family: Segoe UI, Arial, sans-serif; font-size: 14px; margin: 20px; color: #222; }
          table { border-collapse: collapse; margin-bottom: 16px; }
          th, td { border: 1px solid #ccc; padding: 4px 8px; text-align: left; vertical-align: top; }
          th { background: #eee; }
          .NonCompliant { color: #b00; font-weight: bold; }
          .Compliant { color: #070; font-weight: bold; }
          .Unknown { color: #a60; font-weight: bold; }
          .error { white-space: pre-line; }
        </style>
      </head>
      <body>
        <h1>LTSR Compliance Report</h1>
        <xsl:apply-templates select="summary"/>
        <p>
          <a href="{reportLinks/csvComplianceReport}">CSV report</a>
          <xsl:if test="reportLinks/feedback">
            <xsl:text> | </xsl:text>
            <a href="{reportLinks/feedback}">Feedback</a>
          </xsl:if>
        </p>
        <h2>Products</h2>
        <table>
          <tr><th>Product</th><th>LTSR version</th><th>Machines</th><th>Non-compliant</th><th>Compliant</th><th>Unvalidated</th><th>Updates</th><th>CSV</th></tr>
          <xsl:for-each select="productsSummary/*">
            <tr>
              <td><xsl:call-template name="label"><xsl:with-param name="text" select="@description"/><xsl:with-param name="default" select="name()"/></xsl:call-template></td>
              <td><xsl:value-of select="@ltsrProductVersion"/></td>
              <td><xsl:value-of select="@totalMachines"/></td>
              <td><xsl:value-of select="@nonCompliantMachines"/></td>
              <td><xsl:value-of select="@compliantMachines"/></td>
              <td><xsl:value-of select="@unvalidatedMachines"/></td>
              <td><xsl:apply-templates select="updates/update"/></td>
              <td><a href="{csvReport}"><xsl:value-of select="csvReport"/></a></td>
            </tr>
          </xsl:for-each>
        </table>
        <xsl:call-template name="machines">
          <xsl:with-param name="title">Non-compliant machines</xsl:with-param>
          <xsl:with-param name="machines" select="nonCompliantMachines/*"/>
        </xsl:call-template>
        <xsl:call-template name="machines">
          <xsl:with-param name="title">Compliant machines</xsl:with-param>
          <xsl:with-param name="machines" select="compliantMachines/*"/>
        </xsl:call-template>
        <xsl:call-template name="machines">
          <xsl:with-param name="title">Unvalidated machines</xsl:with-param>
          <xsl:with-param name="machines" select="unvalidatedMachines/*"/>
        </xsl:call-template>
        <h2>Update packages</h2>
        <xsl:if test="not(packages/package)"><p>None.</p></xsl:if>
        <xsl:if test="packages/package">
          <table>
            <tr><th>Id</th><th>Name</th><th>Version</th><th>Type</th><th>Description</th><th>Article</th><th>Download</th></tr>
            <xsl:for-each select="packages/package">
              <tr id="package-{@id}">
                <td><xsl:value-of select="@id"/></td>
                <td><xsl:value-of select="@name"/></td>
                <td><xsl:value-of select="@version"/></td>
                <td><xsl:value-of select="@type"/></td>
                <td><xsl:value-of select="@description"/></td>
                <td><a href="{@articleUrl}"><xsl:value-of select="@articleId"/></a></td>
                <td><xsl:if test="@downloadUrl"><a href="{@downloadUrl}">Download</a></xsl:if></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="summary">
    <table>
      <tr><th>Site</th><td><xsl:value-of select="@siteName"/></td></tr>
      <tr><th>LTSR version</th><td><xsl:value-of select="@ltsrVersion"/></td></tr>
      <tr>
        <th>Compliance status</th>
        <td class="{@complianceStatus}"><xsl:call-template name="status"><xsl:with-param name="value" select="@complianceStatus"/></xsl:call-template></td>
      </tr>
      <tr><th>Created on</th><td><xsl:value-of select="@createdOn"/></td></tr>
      <tr><th>Requested by</th><td><xsl:value-of select="@requestedBy"/></td></tr>
      <tr>
        <th>Machines</th>
        <td>
          <xsl:value-of select="concat(@totalMachines, ' (', @nonCompliantMachines, ' non-compliant, ', @compliantMachines, ' compliant, ', @unvalidatedMachines, ' unvalidated)')"/>
        </td>
      </tr>
    </table>
  </xsl:template>

  <xsl:template name="machines">
    <xsl:param name="title"/>
    <xsl:param name="machines"/>
    <h2><xsl:value-of select="concat($title, ' (', count($machines), ')')"/></h2>
    <xsl:if test="not($machines)"><p>None.</p></xsl:if>
    <xsl:if test="$machines">
      <table>
        <tr><th>Host name</th><th>IPv4 address</th><th>Component</th><th>Version</th><th>LTSR version</th><th>Operating system</th><th>OS version</th><th>Updates</th><th>Error</th></tr>
        <xsl:for-each select="$machines">
          <xsl:sort select="@productName"/>
          <xsl:sort select="@hostName"/>
          <xsl:variable name="component" select="@componentName"/>
          <tr>
            <td><xsl:value-of select="@hostName"/></td>
            <td><xsl:value-of select="@ipv4Address"/></td>
            <td><xsl:call-template name="label"><xsl:with-param name="text" select="$components[name() = $component]/@description"/><xsl:with-param name="default" select="concat(@productName, ' / ', $component)"/></xsl:call-template></td>
            <td><xsl:value-of select="@version"/></td>
            <td><xsl:value-of select="@ltsrProductVersion"/></td>
            <td><xsl:value-of select="@osName"/></td>
            <td><xsl:value-of select="@osVersion"/></td>
            <td><xsl:apply-templates select="update"/></td>
            <td class="error"><xsl:value-of select="error"/></td>
          </tr>
        </xsl:for-each>
      </table>
    </xsl:if>
  </xsl:template>

  <!-- An update id, linked to its package row and named by it. -->
  <xsl:template match="update">
    <xsl:if test="position() &gt; 1"><br/></xsl:if>
    <a href="#package-{.}"><xsl:value-of select="."/></a>
    <xsl:if test="key('package', .)/@name">
      <xsl:value-of select="concat(' ', key('package', .)/@name)"/>
    </xsl:if>
  </xsl:template>

  <xsl:template name="label">
    <xsl:param name="text"/>
    <xsl:param name="default"/>
    <xsl:choose>
      <xsl:when test="string($text)"><xsl:value-of select="$text"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="$default"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="status">
    <xsl:param name="value"/>
    <xsl:choose>
      <xsl:when test="$value = 'NonCompliant'">Non-compliant</xsl:when>
      <xsl:when test="$value = 'Compliant'">Compliant</xsl:when>
      <xsl:otherwise>Unknown</xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
