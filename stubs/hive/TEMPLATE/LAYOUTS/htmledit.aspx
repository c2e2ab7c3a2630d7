<%-- Blank placeholder for SharePoint's own htmledit.aspx, the HTML editor dialog that the solution replaces on install. --%>
