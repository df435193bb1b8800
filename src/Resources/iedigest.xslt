<?xml version="1.0" encoding="utf-8"?>
<!-- Renders the report: the title, the proxy settings and, for each data collector, one row per
     entry with its attributes and its child values. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />

  <xsl:template match="/IEDigest">
    <html>
      <head><title><xsl:value-of select="Title" /></title></head>
      <body>
        <h1><xsl:value-of select="Title" /></h1>
        <h2>Proxy</h2>
        <table border="1">
          <xsl:for-each select="MainInfo/System/Proxy/*">
            <tr><td><xsl:value-of select="name()" /></td><td><xsl:value-of select="." /></td></tr>
          </xsl:for-each>
        </table>
        <xsl:apply-templates select="DataCollectors/DataCollector" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="DataCollector">
    <h2><xsl:value-of select="@Name" /></h2>
    <table border="1">
      <xsl:for-each select="Data/*/*">
        <tr>
          <td>
            <xsl:for-each select="@*"><xsl:value-of select="name()" />: <xsl:value-of select="." /><br /></xsl:for-each>
          </td>
          <td><xsl:apply-templates select="*" mode="detail" /></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>

  <xsl:template match="*" mode="detail">
    <div>
      <b><xsl:value-of select="@Name" /></b>
      <xsl:if test="@Type"> (<xsl:value-of select="@Type" />)</xsl:if>
      <xsl:if test="normalize-space(text())"> = <xsl:value-of select="text()" /></xsl:if>
      <xsl:apply-templates select="*" mode="detail" />
    </div>
  </xsl:template>
</xsl:stylesheet>
