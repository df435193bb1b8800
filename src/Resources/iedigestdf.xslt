<?xml version="1.0" encoding="utf-8"?>
<!-- Renders the difference report: for each data collector one row per entry, with the values of
     report 1 and report 2 side by side; "Xml Both" collectors hold each entry twice, report 1's
     (System 1both) followed by report 2's (System 2both). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />

  <xsl:template match="/IEDigest">
    <html>
      <head><title><xsl:value-of select="Title" /></title></head>
      <body>
        <h1><xsl:value-of select="Title" /></h1>
        <p>Report 1: <xsl:value-of select="MainInfo/System1/Source" /><br />
           Report 2: <xsl:value-of select="MainInfo/System2/Source" /></p>
        <xsl:apply-templates select="DataCollectors/DataCollector" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="DataCollector">
    <h2><xsl:value-of select="@Name" /></h2>
    <table border="1">
      <tr><th>Entry</th><th>Report 1</th><th>Report 2</th></tr>
      <xsl:for-each select="Data/*/*[not(@System='2both')]">
        <tr>
          <td><xsl:value-of select="@Name" /></td>
          <xsl:choose>
            <xsl:when test="@System='1both'">
              <td><xsl:apply-templates select="*" mode="detail" /></td>
              <td><xsl:apply-templates select="following-sibling::*[1]/*" mode="detail" /></td>
            </xsl:when>
            <xsl:when test="starts-with(../../../@Name, 'Xml1')">
              <td><xsl:apply-templates select="*" mode="detail" /></td>
              <td>-</td>
            </xsl:when>
            <xsl:otherwise>
              <td>-</td>
              <td><xsl:apply-templates select="*" mode="detail" /></td>
            </xsl:otherwise>
          </xsl:choose>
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
