<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the run's Summary.xml (written by StatisticsAnalysis) into Summary.htm: the chip, its
     cluster totals and the per-read, per-lane means of the expanded lane summary. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:template match="/Summary">
    <html>
      <head><title>Summary of <xsl:value-of select="ChipSummary/RunFolder"/></title></head>
      <body>
        <h1>Summary of <xsl:value-of select="ChipSummary/RunFolder"/></h1>
        <p>Chip <xsl:value-of select="ChipSummary/ChipID"/> on <xsl:value-of select="ChipSummary/Machine"/>, <xsl:value-of select="Date"/></p>
        <h2>Chip Results Summary</h2>
        <table border="1">
          <tr><th>Clusters</th><th>Clusters (PF)</th><th>Yield (bases)</th></tr>
          <tr>
            <td><xsl:value-of select="ChipResultsSummary/clusterCountRaw"/></td>
            <td><xsl:value-of select="ChipResultsSummary/clusterCountPF"/></td>
            <td><xsl:value-of select="ChipResultsSummary/yield"/></td>
          </tr>
        </table>
        <h2>Expanded Lane Summary</h2>
        <table border="1">
          <tr><th>Read</th><th>Lane</th><th>Clusters (raw)</th><th>% PF</th><th>% Aligned (PF)</th><th>% Error (PF)</th></tr>
          <xsl:for-each select="ExpandedLaneSummary/Read/Lane">
            <tr>
              <td><xsl:value-of select="../readNumber"/></td>
              <td><xsl:value-of select="laneNumber"/></td>
              <td><xsl:value-of select="clusterCountRaw/mean"/></td>
              <td><xsl:value-of select="format-number(percentClustersPF/mean, '0.00')"/></td>
              <td><xsl:value-of select="format-number(percentUniquelyAlignedPF/mean, '0.00')"/></td>
              <td><xsl:value-of select="format-number(errorPF/mean, '0.00')"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
