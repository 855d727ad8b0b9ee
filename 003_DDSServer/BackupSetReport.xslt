<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the store's backup set summary (BackupDataManager.GetBackupSetSummaryXML) into a plain HTML table. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/BackupSetReport">
    <html>
      <body>
        <h2>Backup Set Report for <xsl:value-of select="@Server" /></h2>
        <p>Produced <xsl:value-of select="translate(@Date, 'T', ' ')" /></p>
        <table border="1" cellpadding="4">
          <tr><th>Client</th><th>Backup set</th><th>Type</th><th>Started</th><th>Finished</th><th>Status</th><th>Files</th><th>Size (bytes)</th></tr>
          <xsl:for-each select="Client/BackupSet">
            <tr>
              <td><xsl:value-of select="../@Name" /></td>
              <td><xsl:value-of select="@Name" /></td>
              <td><xsl:value-of select="@Type" /></td>
              <td><xsl:value-of select="translate(@Created, 'T', ' ')" /></td>
              <td><xsl:value-of select="translate(@Closed, 'T', ' ')" /></td>
              <td><xsl:value-of select="@Status" /></td>
              <td><xsl:value-of select="@Files" /></td>
              <td><xsl:value-of select="@Size" /></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
